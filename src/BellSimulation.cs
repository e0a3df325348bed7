using System;

namespace SoundOfConfession
{
	/// <summary>
	/// The swing of a bell and its clapper. Power ramps up while the bell is powered and down
	/// while it is not, the swing's amplitude follows the power, and the bell strikes at each end
	/// of its swing while the power is high enough.
	/// </summary>
	public class BellSimulation
	{
		/// <summary>
		/// One swing there and back takes this many seconds, so a ringing bell strikes once a
		/// second, at alternate ends.
		/// </summary>
		private const float SwingPeriod = 2f;

		/// <summary>
		/// How far, in radians of swing phase, the clapper trails the bell mid-swing. It catches up
		/// at the ends of the swing, where it strikes.
		/// </summary>
		private const float ClapperLag = 0.6f;

		public float scale;
		// Both angles are in radians, 0 hanging straight down.
		public float bellAngle;
		public float clapperAngle;
		public bool isStandingStill = true;

		private readonly Action dirtyModel;
		private readonly float maxAngleRad;
		private readonly float rampUpTime;
		private readonly float rampDownTime;
		private readonly float minStrikingPower;
		private bool powered;
		private float power;
		private float time;
		private bool struck;

		/// <summary>
		/// maxAngle is in degrees, the ramp times in seconds, and minStrikingPower a share of full
		/// power (0 to 1).
		/// </summary>
		public BellSimulation(Action dirtyModel, float scale, float maxAngle, float rampUpTime, float rampDownTime, float minStrikingPower)
		{
			this.dirtyModel = dirtyModel;
			this.scale = scale;
			maxAngleRad = maxAngle * (float)Math.PI / 180f;
			this.rampUpTime = rampUpTime;
			this.rampDownTime = rampDownTime;
			this.minStrikingPower = minStrikingPower;
		}

		public void SetPoweredState(bool powered)
		{
			this.powered = powered;
			// Callers only advance a bell that is not standing still, so powering one at rest has
			// to set it moving here.
			if (powered && isStandingStill)
			{
				SetStandingStill(false);
			}
		}

		public void IncrementSimulationTime(float seconds)
		{
			if (isStandingStill) return;

			power = powered ? Math.Min(1f, power + seconds / rampUpTime) : Math.Max(0f, power - seconds / rampDownTime);
			int endsBefore = SwingEndsPassed(time);
			time += seconds;
			if (SwingEndsPassed(time) > endsBefore && power >= minStrikingPower)
			{
				struck = true;
			}

			double phase = 2 * Math.PI * time / SwingPeriod;
			bellAngle = power * maxAngleRad * (float)Math.Sin(phase);
			clapperAngle = power * maxAngleRad * (float)Math.Sin(phase - ClapperLag * Math.Cos(phase) * Math.Cos(phase));

			if (!powered && power <= 0f)
			{
				time = 0;
				bellAngle = 0;
				clapperAngle = 0;
				SetStandingStill(true);
			}
		}

		/// <summary>
		/// Reports a strike once: true on the first call after it, false after that.
		/// </summary>
		public bool IsStriking()
		{
			bool wasStruck = struck;
			struck = false;
			return wasStruck;
		}

		/// <summary>
		/// The ends of the swing lie at a quarter period and every half period after, so this
		/// counts the ends passed by the given time.
		/// </summary>
		private static int SwingEndsPassed(float t)
		{
			return (int)Math.Floor(2f * t / SwingPeriod + 0.5f);
		}

		private void SetStandingStill(bool standingStill)
		{
			isStandingStill = standingStill;
			dirtyModel?.Invoke();
		}
	}
}
