/*
 * Runs a bell block that swings and strikes while anything is ringing it. Players and named
 * external sources are tracked in two maps, and their combined count becomes a powered flag that
 * is handed to BellSimulation only when it changes. The server sends client ids and the external
 * count to clients through the tree attributes. A 100 ms tick plays strike sounds on the client,
 * and on the server it damages nearby drifters and advances the simulation. Shapes and attachment
 * points are cached in ObjectCache per block code, and the moving parts go to a client renderer
 * while the bell swings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;


namespace SoundOfConfession
{
	public class BlockEntityBell : BlockEntity
	{
		// since there can be other sources of ringing, use count instead
		private int quantityPlayersRinging;
		
		/// <summary>
		/// Client only; stays null on the server and is set back to null when resources are
		/// disposed.
		/// </summary>
		private BellRenderer renderer;
		
		private BellSimulation bellSimulation;

		private ILoadedSound bellSoundA;
		private ILoadedSound bellSoundB;

		/// <summary>
		/// Last powered flag given to the simulation, so SetPoweredState and the dirty marking only
		/// happen when the flag flips.
		/// </summary>
		private bool beforePowered; // not sure how to do comparison otherwise. Comparing the .isSwinging property against itself?

		public string Orientation
		{
			get
			{
				return Block.LastCodePart();
			}
		}

		public float AngleYRad
		{
			get
			{
				float angle = 0f;
				// An unrecognised orientation falls through to 0, the same as north; east gives
				// 1.5π ≈ 4.712 rad.
				switch (Orientation)
				{
					case "north":
						angle = 0f;
						break;
					case "west":
						angle = (float)Math.PI / 2f;
						break;
					case "south":
						angle = (float)Math.PI;
						break;
					case "east":
						angle = (float)Math.PI * 1.5f;
						break;
				}
				return angle;
			}
		}

		public string BellSize
		{
			get
			{
				return Block.LastCodePart(1);
			}
		}

		public string Material
		{
			get
			{
				return Block.LastCodePart(2);
			}
		}

		// players ringing here pointing to time to see if they quit/disconnected while ringing
		private Dictionary<string, long> playersRinging = new Dictionary<string, long>();
		/// <summary>
		/// Keyed by source id, holding the elapsed milliseconds of the last activation; only its
		/// Count is sent to clients.
		/// </summary>
		private Dictionary<string, long> externalRingingSources = new Dictionary<string, long>();

		public override void Initialize(ICoreAPI api)
		{
			base.Initialize(api);
			// Abort if the block isn't valid or loaded properly 
			if (!IsValidBellBlock())
			{
				// Returning here registers no tick listener and leaves bellSimulation null, so
				// Every100ms never runs against a missing simulation.
				return;
			}
			// register updates
			RegisterGameTickListener(Every100ms, 100);

			// Given to the simulation so it can ask for the block to be re-tesselated.
			Action dirtyModel = delegate
			{
				Api.World.BlockAccessor.MarkBlockDirty(Pos);
			};

			// figure out where to read the builder properties
			if (Block.Attributes != null)
			{
				bellSimulation = new BellSimulation(dirtyModel, 
							Block.Attributes["bellScaleFactor"].AsFloat(1.0F), 
							Block.Attributes["maxAngle"].AsFloat(45.0f),
							Block.Attributes["rampUpTime"].AsFloat(1.0f), 
							Block.Attributes["rampDownTime"].AsFloat(1.0f), 
							Block.Attributes["minStrikingPower"].AsFloat(0.5f));
			}
			else
			{
				bellSimulation = new BellSimulation(dirtyModel, 1f, 60f, 5, 10, 0.7f);
			}
			// beforePowered starts false, so this call only reaches the simulation when the count
			// is already positive.
			updateRingingState();

			// do sounds
			if (api.Side == EnumAppSide.Client)
			{
				// Guards against loading the sounds a second time if Initialize runs again.
				if (bellSoundA == null && bellSoundB == null)
				{
					bellSoundA = ((IClientWorldAccessor)api.World).LoadSound(new SoundParams
					{
						Location = new AssetLocation("confession", Block.Attributes != null ? Block.Attributes["bellSoundA"].AsString() : "sounds/block/bell-large.ogg"),
						ShouldLoop = false,
						Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
						DisposeOnFinish = false,
						Volume = 1f,
						Range = Block.Attributes["enemyDamageRadius"].AsFloat(0f),
						ReferenceDistance = 16f,
						SoundType = EnumSoundType.Entity
					});
					bellSoundB = ((IClientWorldAccessor)api.World).LoadSound(new SoundParams
					{
						Location = new AssetLocation("confession", Block.Attributes != null ? Block.Attributes["bellSoundA"].AsString() : "sounds/block/bell-large.ogg"),
						ShouldLoop = false,
						Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
						DisposeOnFinish = false,
						Volume = 1f,
						Range = Block.Attributes["enemyDamageRadius"].AsFloat(0f),
						ReferenceDistance = 16f,
						SoundType = EnumSoundType.Entity
					});
					if (Block.Attributes != null)
					{
						bellSoundA.SetPitch(Block.Attributes["bellSoundPitch"].AsFloat(1f));
						// The second sound is pitched 1% lower, so alternating strikes differ
						// slightly; a pitch of 1.2 gives 1.188.
						bellSoundB.SetPitch(Block.Attributes["bellSoundPitch"].AsFloat(1f)*0.99F);
					}
				}
				// Needs bellSimulation already built, because GetOrCreateMesh reads its scale. The
				// clones keep the cached meshes unchanged.
				renderer = new BellRenderer(api as ICoreClientAPI, Pos, bellSimulation, GetOrCreateMesh("bell").Clone(), GetOrCreateMesh("clapper").Clone(), GetOrCreateMesh("rotor").Clone(), GetOrLoadAttachmentPoint("RotorAxis"), AngleYRad);
				(api as ICoreClientAPI).Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "bell");
			}

			// update the display
			Api.World.BlockAccessor.MarkBlockDirty(Pos);
		}
		
		/// <summary>
		/// Ringing twice only refreshes the timestamp, and removing a UID that is absent does
		/// nothing. Clients only get a sync if the powered flag flips.
		/// </summary>
		public void SetPlayerRinging(IPlayer player, bool playerRinging)
		{
			if (player == null || Api?.World == null)
			{
				return;
			}
			if (playerRinging)
			{
					playersRinging[player.PlayerUID] = Api.World.ElapsedMilliseconds;
			}
			else
			{
				playersRinging.Remove(player.PlayerUID);
			}

			RecalculateRingingState();
		}

		public void SetExternalRinging(string sourceId, bool active)
		{
			if (string.IsNullOrEmpty(sourceId) || Api?.World == null)
			{
				return;
			}

			bool changed;
			if (active)
			{
				// A source that is already present only gets a new timestamp and counts as no
				// change, so the recalculation is skipped.
				changed = !externalRingingSources.ContainsKey(sourceId);
				externalRingingSources[sourceId] = Api.World.ElapsedMilliseconds;
			}
			else
			{
				changed = externalRingingSources.Remove(sourceId);
			}

			if (!changed)
			{
				return;
			}

			RecalculateRingingState();
			if (Api.Side == EnumAppSide.Server)
			{
				// Needed even when powered does not flip, because the synced externalRingingCount
				// has changed.
				MarkDirty();
			}
		}

		private void RecalculateRingingState()
		{
			// Each player and each external source counts once, so two players plus one source
			// gives 3.
			quantityPlayersRinging = playersRinging.Count + externalRingingSources.Count;
			updateRingingState();
		}

		#region Client/Server Sync

		public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
		{
			base.FromTreeAttributes(tree, worldForResolving);
			// Only clients rebuild state from the server's data; the server keeps its own maps.
			if (worldForResolving.Side != EnumAppSide.Client)
			{
				return;
			}

			if (Api?.World == null)
			{
				return;
			}
			IntArrayAttribute attr = tree["clientIdsRinging"] as IntArrayAttribute;
			// decode the old ringing person list
			var clientIds = attr == null ? new List<int>() : new List<int>(attr.value);
			int externalRingingCount = tree.GetInt("externalRingingCount", 0);
			// The total is taken before the list is pruned below, so it matches what the server
			// sent.
			quantityPlayersRinging = clientIds.Count + externalRingingCount;

			// remove expired players ringing (they went offline while ringing)
			foreach (string playerUID in playersRinging.Keys.ToArray())
			{
				IPlayer player = Api.World.PlayerByUid(playerUID);

				// if player is null, then they left the game while ringing -> remove them from the list
				// if clientIds doesn't contain the client id of the player, then they stopped ringing -> remove them from the list
				if (player == null || !clientIds.Contains(player.ClientId))
				{
					playersRinging.Remove(playerUID);
				}
				else
				{
					// if the player is already there, remove from the list of clientIds to add
					clientIds.Remove(player.ClientId);
				}
			}

			// add other players from clientIds
			for (int i = 0; i < clientIds.Count; ++i)
			{
				// A client id that matches no connected player is skipped and never gets an entry.
				IPlayer player = worldForResolving.AllPlayers.FirstOrDefault(p => p.ClientId == clientIds[i]);
				if (player != null)
				{
					playersRinging[player.PlayerUID] = worldForResolving.ElapsedMilliseconds;
				}
			}

			updateRingingState();
		}

		public override void ToTreeAttributes(ITreeAttribute tree)
		{
			base.ToTreeAttributes(tree);
			
			// Send the server whether the Ringing State. Store the ClientIDs
			List<int> clientIds = new List<int>();
			// A UID that no longer resolves to a player is left out, so that player drops off the
			// list on clients.
			foreach (var kv in playersRinging)
			{
				var plr = Api.World.PlayerByUid(kv.Key);
				if (plr != null)
				{
					clientIds.Add(plr.ClientId);
				}
			}

			tree["clientIdsRinging"] = new IntArrayAttribute(clientIds.ToArray());
			// External sources travel as a bare count; clients never learn their ids.
			tree.SetInt("externalRingingCount", externalRingingSources.Count);
		}
		#endregion

		#region Ringing Simulation
		// Update the value beforePowered
		private void updateRingingState()
		{
			if (Api?.World == null || bellSimulation == null)
			{
				return;
			}

			bool powered = quantityPlayersRinging > 0;

			if (powered != beforePowered)
			{
				bellSimulation.SetPoweredState(powered);
				if (Api.Side == EnumAppSide.Server)
				{
					MarkDirty();
				}
				Api.World.BlockAccessor.MarkBlockDirty(Pos);
			}
			beforePowered = powered;
		}
		
		// do every 100ms
		private void Every100ms(float dt)
		{
			// The client only plays sounds here and returns early; the simulation time is advanced
			// on the server branch below.
			if (Api.Side == EnumAppSide.Client)
			{
				// on client, play the strike sound
				if (bellSimulation.IsStriking())
				{
					// The sign of the swing angle chooses the sound, so strikes on the two sides
					// alternate between A and B.
					if (bellSimulation.bellAngle<0)
					{
						bellSoundA?.Start();
						bellSoundA?.SetVolume(1f);
					}
					else
					{
						bellSoundB?.Start();
						bellSoundB?.SetVolume(1f);
					}
				}
				return;
			}
			// server
			if (bellSimulation.IsStriking())
			{
					// on server, apply damage to enemies around
				foreach (var entity in Api.World.GetEntitiesAround(Pos.ToVec3d(), Block.Attributes["enemyDamageRadius"].AsFloat(),
							Block.Attributes["EnemyDamageRadius"].AsFloat(), foundEntity => foundEntity.Code.Path.Contains("drifter")))
				{
					// Damage is applied on every tick in which the simulation reports a strike.
					entity.ReceiveDamage(new DamageSource
						{
							Source = EnumDamageSource.Suicide,
							SourceBlock = Block,
							Type = EnumDamageType.BluntAttack,
							SourcePos = Pos.ToVec3d()
						},
						Block.Attributes["EnemyDamage"].AsFloat());
				}
			}
			// if bell is not at rest, mark dirty
			if (!bellSimulation.isStandingStill)
			{
				// Time moves forward only while the bell moves, and each step is synced to clients
				// with MarkDirty.
				bellSimulation.IncrementSimulationTime(dt);
				MarkDirty();
			}
		}
		#endregion

		#region Mesh + Attachment Interactions
		internal Vec3f GetOrLoadAttachmentPoint(string name)
		{
			if (!IsValidBellBlock()) return null;
			// The key combines the block code, "-ap-" and the point name, so every bell of the
			// same block shares one cached point.
			string key = Block.Code.ToString() + "-ap-" + name;
			if (!Api.ObjectCache.TryGetValue(key, out var value))
			{
				Vec3f point = LoadAttachmentPoint(name);
				Api.ObjectCache[key] = point;
				return point;
			}
			return value as Vec3f;
		}

		private Vec3f LoadAttachmentPoint(string name)
		{
			string asset;
			// RotorAxis and BellAttachmentFrame come from the frame shape and BellAttachmentBell
			// from the bell shape; any other name returns null.
			switch (name)
			{
				case "RotorAxis":
				case "BellAttachmentFrame":
					asset = Block.Attributes["shapes"]["frame"].AsString();
					break;
				case "BellAttachmentBell":
					asset = Block.Attributes["shapes"]["bell"].AsString();
					break;
				default:
					return null;
			}
			Shape shape = Api.Assets.TryGet(new AssetLocation("confession", asset + ".json")).ToObject<Shape>();
			shape.ResolveReferences(Api.Logger, "");
			foreach (ShapeElement shapeElement in shape.Elements)
			{
				if (shapeElement.AttachmentPoints != null)
				{
					AttachmentPoint[] attachmentPoints = shapeElement.AttachmentPoints;
					for (int i = 0; i < attachmentPoints.Length; i++)
					{
						if (attachmentPoints[i].Code == name)
						{
							return new Vec3f((float)attachmentPoints[i].PosX, (float)attachmentPoints[i].PosY, (float)attachmentPoints[i].PosZ);
						}
					}
				}
			}
			// A point that no element defines resolves to the zero vector.
			return new Vec3f();
		}

		internal MeshData GetOrCreateMesh(string name)
		{
			if (!IsValidBellBlock()) return null;
			string key = Block.Code.ToString() + "-" + name;
			if (!Api.ObjectCache.TryGetValue(key, out var value))
			{
				Shape shape = Api.Assets.TryGet(new AssetLocation("confession", Block.Attributes["shapes"][name].AsString() + ".json")).ToObject<Shape>();
				((ICoreClientAPI)Api).Tesselator.TesselateShape(Block, shape, out var modeldata);
				if (name == "bell" || name == "clapper")
				{
					// Bell and clapper are scaled by the simulation's scale around the bell's
					// attachment point (shape units divided by 16 give blocks), then moved so that
					// point lands on the frame's. A bell point at (8,4,8) and a frame point at
					// (8,12,8) give a shift of (0,0.5,0).
					modeldata.Scale(GetOrLoadAttachmentPoint("BellAttachmentBell") / 16f, bellSimulation.scale, bellSimulation.scale, bellSimulation.scale).Translate((GetOrLoadAttachmentPoint("BellAttachmentFrame") - GetOrLoadAttachmentPoint("BellAttachmentBell")) / 16f);
				}
				Api.ObjectCache[key] = modeldata;
				return modeldata;
			}
			return (MeshData)value;
		}

		public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
		{
			if (Block == null) return false;
			// The frame is always static and is rotated about the block centre to face the block's
			// orientation.
			mesher.AddMeshData(GetOrCreateMesh("frame").Clone().Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));
			// only draw these meshes if they are not swinging. Otherwise, set them in a new mesh that is translated and rotated.
			if (bellSimulation.isStandingStill)
			{
				mesher.AddMeshData(
					GetOrCreateMesh("rotor").Clone().Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));
				mesher.AddMeshData(
					GetOrCreateMesh("bell").Clone().Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));
				mesher.AddMeshData(GetOrCreateMesh("clapper").Clone()
					.Rotate(new Vec3f(0.5f, 0.0f, 0.5f), 0.0f, AngleYRad, 0.0f));
			}
			return true;
		}

		#endregion

		public override void OnBlockRemoved()
		{
			DisposeClientResources();
			base.OnBlockRemoved();
		}

		public override void OnBlockUnloaded()
		{
			DisposeClientResources();
			base.OnBlockUnloaded();
		}

		private void DisposeClientResources()
		{
			// Each field is set to null after disposal, so a second call, such as unload after
			// removal, does nothing.
			renderer?.Dispose();
			renderer = null;
			if (bellSoundA != null)
			{
				bellSoundA.Stop();
				bellSoundA.Dispose();
				bellSoundA = null;
			}

			if (bellSoundB != null)
			{
				bellSoundB.Stop();
				bellSoundB.Dispose();
				bellSoundB = null;
			}
		}

		private bool IsValidBellBlock()
		{
			// Requires a resolved block with a nonzero id, an attributes object and a "shapes"
			// entry, which every mesh and attachment lookup reads.
			return Block != null && Block.Id != 0 && Block.Attributes != null && Block.Attributes["shapes"].Exists;
		}
	}
}
