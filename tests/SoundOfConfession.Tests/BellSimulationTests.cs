using Xunit;

namespace SoundOfConfession.Tests;

public class BellSimulationTests
{
    int redraws;
    readonly BellSimulation sim;

    public BellSimulationTests() => sim = new BellSimulation(() => redraws++, 1, 30, 2, 4, 0.5f);

    /// <summary>Runs the simulation for the given seconds in 50 ms steps; returns the widest swing seen, in degrees.</summary>
    float Run(float seconds)
    {
        float widest = 0;
        for (int i = 0; i < Math.Round(seconds / 0.05f); i++)
        {
            sim.IncrementSimulationTime(0.05f);
            widest = Math.Max(widest, Math.Abs(sim.bellAngle) * 180 / MathF.PI);
        }
        return widest;
    }

    [Fact]
    public void PowerRampsUpAndDownOverTheRampTimes()
    {
        sim.SetPoweredState(true);
        Assert.False(sim.isStandingStill);
        Assert.InRange(Run(1), 1, 15);
        Run(1);
        Assert.InRange(Run(2), 29.5f, 30);

        sim.SetPoweredState(false);
        Run(3.9f);
        Assert.False(sim.isStandingStill);
        Run(0.2f);
        Assert.True(sim.isStandingStill);
        Assert.Equal(0, sim.bellAngle);
        Assert.Equal(2, redraws);
    }

    [Fact]
    public void NoStrikeBelowMinStrikingPowerAndEachStrikeReportsOnce()
    {
        sim.SetPoweredState(true);
        Run(1.2f); // the swing's first end, at 0.5 s, comes at a quarter power
        Assert.False(sim.IsStriking());
        Run(0.4f); // the second, at 1.5 s, at three quarters
        Assert.True(sim.IsStriking());
        Assert.False(sim.IsStriking());
        Assert.True(sim.bellAngle < 0);
        Run(1);
        Assert.True(sim.IsStriking());
        Assert.True(sim.bellAngle > 0);
    }

    [Fact]
    public void TheClapperTrailsMidSwingAndMeetsTheBellAtTheEnds()
    {
        sim.SetPoweredState(true);
        Run(3.3f); // full power; the bell passes the middle at 3 s and reaches the end at 3.5 s
        Assert.True(Math.Abs(sim.clapperAngle) < Math.Abs(sim.bellAngle) - 0.05f);
        Run(0.2f);
        Assert.Equal(sim.bellAngle, sim.clapperAngle, 3);
    }
}
