/*
 * Serialises one actor or vehicle per recorded frame and replays that data onto ghost copies. Each
 * recorder class is used twice. On recorder objects, OnReplaySerialize reads the live Source.
 * Ghosts (Ghost true) share the recorder's replay identity, and their OnReplayDeserialize reads
 * the same fields in the same order. Deserialising keeps the previous and the latest sample, and
 * OnReplayUpdate blends between them by t to pose ghost transforms.
 */
using System;
using System.Collections.Generic;
using UltimateReplay;
using UnityEngine;

namespace ValsaVan.Sync
{
	public sealed class KillcamActorRecorder : ReplayRecordableBehaviour
	{
		/// <summary>
		/// Flag bits written first in each actor sample; FPose and FShot decide which optional
		/// blocks follow.
		/// </summary>
		internal const byte FVisible = 1, FRagdoll = 2, FDead = 4, FShot = 8,
			FPose = 16, FEnclosed = 32;

		internal Actor Source;
		internal Transform[] Bones;
		internal Transform[] RagMap;
		internal int BoneCount;
		internal int Anchor;
		internal bool RagReady;
		internal Transform Eye;
		private Vector3 _aimFrom = Vector3.forward, _aimTo = Vector3.forward;
		internal float Health01 = 1f;        // 0..1; written each sample

		internal bool Ghost;
		internal Transform[] GhostBones;
		internal int[] Order;
		// The synthesized body's renderers.
		internal Renderer[] GhostBody;
		// Bones left undriven while the ragdoll is rendering.
		internal bool[] RagSkip;
		/// <summary>
		/// Per-bone recorded offsets and rotations; _set marks the bones the latest sample wrote.
		/// </summary>
		private PoseTrack _track;
		private bool[] _set;
		private bool _aimSeen;
		private Vector3 _lastShotFrom, _lastShotDir;

		/// <summary>
		/// Each From/To pair holds the previous and the latest sample, blended by _t.
		/// </summary>
		private Vector3 _eyeFrom, _eyeTo;
		private bool _haveEye, _hidden;
		private Vector3 _hipFrom, _hipTo;
		private bool _havePose;
		private float _t;
		internal byte Flags;

		internal bool HasEye { get { return _haveEye; } }
		/// <summary>
		/// The eye is stored relative to the anchor, so it is added to the blended anchor position.
		/// </summary>
		internal Vector3 EyeNow { get { return Vector3.Lerp(_hipFrom, _hipTo, _t) + Vector3.Lerp(_eyeFrom, _eyeTo, _t); } }
		internal bool HasPose { get { return _havePose; } }
		internal Vector3 AimNow { get { return Vector3.Slerp(_aimFrom, _aimTo, _t); } }
		internal Vector3 HipsNow { get { return Vector3.Lerp(_hipFrom, _hipTo, _t); } }

		/// <summary>
		/// Writes flags, then, if posed, the anchor position at full precision, each bone's
		/// half-precision offset from it with its rotation, and the eye offset. It then writes the
		/// facing direction, health as a byte and any pending shot. While the ragdoll renders,
		/// bones without a ragdoll counterpart are omitted.
		/// </summary>
		public override void OnReplaySerialize(ReplayState state)
		{
			Actor a = Source;
			byte fl = 0;
			bool rag = false, pose = false;
			if (a != null && Bones != null && BoneCount > 0)
			{
				rag = RagReady && a.ragdoll != null && a.ragdoll.IsRenderingRagdollTransforms();
				SkinnedMeshRenderer skin = rag ? a.skinnedRendererRagdoll : a.skinnedRenderer;
				if (skin != null && skin.enabled && skin.gameObject.activeInHierarchy) fl |= FVisible;
				if (rag) fl |= FRagdoll;
				if (a.dead) fl |= FDead;
				if (a.seat != null && a.seat.enclosed) fl |= FEnclosed;
				// A pose is written only for a visible body within record range; otherwise the
				// sample holds just the fixed fields.
				pose = (fl & FVisible) != 0 && !Killcam.IsFar(a);
				if (pose) fl |= FPose;
			}
			var shot = default(KillcamShot);
			bool hasShot = a != null && Killcam.TakeShot(a, out shot);
			if (hasShot) fl |= FShot;

			state.Write(fl);
			if (pose)
			{
				Transform anchor = rag ? RagMap[Anchor] : Bones[Anchor];
				Vector3 chainBase = anchor != null ? anchor.position : a.Position();
				state.Write(chainBase);
				for (int i = 0; i < BoneCount; i++)
				{
					if (rag && RagMap[i] == null) continue;
					Transform bone = rag ? RagMap[i] : Bones[i];
					state.WriteHalf(bone != null ? bone.position - chainBase : Vector3.zero);
					state.WriteHalf(bone != null ? bone.rotation : Quaternion.identity);
				}
				state.WriteHalf(Eye != null ? Eye.position - chainBase : Vector3.zero);
			}
			state.WriteHalf(a != null && a.controller != null
				? a.controller.FacingDirection()
				: Vector3.forward);
			// Health as 0–255; 50 of 100 gives RoundToInt(127.5) = 128.
			state.Write((byte)(a != null
				? Mathf.Clamp(Mathf.RoundToInt(255f * a.health / Mathf.Max(1f, a.maxHealth)), 0, 255) : 0));

			if (hasShot)
			{
				state.Write(shot.From);
				state.WriteHalf(shot.Dir);
			}
		}

		/// <summary>
		/// Reads exactly what OnReplaySerialize wrote. Each posed sample shifts the last hips and
		/// eye to the From side, so the first sample blends from itself. For ragdoll samples, bones
		/// marked in RagSkip are not read, matching the null RagMap entries the serializer skipped.
		/// </summary>
		public override void OnReplayDeserialize(ReplayState state)
		{
			byte fl = state.ReadByte();
			Flags = fl;
			if ((fl & FPose) != 0)
			{
				int count = BoneCount;
				if (_track == null || _track.Count != count)
				{
					_track = new PoseTrack(count);
					_set = new bool[count];
				}
				bool rag = (fl & FRagdoll) != 0;
				Vector3 hips = state.ReadVector3();
				_hipFrom = _havePose ? _hipTo : hips;
				_hipTo = hips;
				_havePose = true;
				for (int i = 0; i < count; i++)
				{
					_set[i] = !rag || RagSkip == null || !RagSkip[i];
					if (!_set[i]) continue;
					Vector3 p = state.ReadVector3Half();
					Quaternion f = state.ReadQuaternionHalf();
					_track.Push(i, p, f);
				}
				Vector3 eyeNow = state.ReadVector3Half();
				_eyeFrom = _haveEye ? _eyeTo : eyeNow;
				_eyeTo = eyeNow;
				_haveEye = true;
			}
			Vector3 aim = state.ReadVector3Half();
			// A near-zero aim falls back to forward so Slerp and LookRotation get a usable
			// direction.
			if (aim.sqrMagnitude < 1e-6f) aim = Vector3.forward;
			_aimFrom = _aimSeen ? _aimTo : aim;
			_aimTo = aim;
			_aimSeen = true;
			Health01 = state.ReadByte() / 255f;

			if ((fl & FShot) != 0)
			{
				Vector3 from = state.ReadVector3(), dir = state.ReadVector3Half();
				// Once per distinct shot, and only on the ghost.
				if (Ghost && (from != _lastShotFrom || dir != _lastShotDir))
				{
					_lastShotFrom = from;
					_lastShotDir = dir;
					Killcam.GhostShot(from, dir);
				}
			}

			// The ghost body shows only when the live body was visible, a pose has arrived and
			// first-person view is not hiding it.
			if (Ghost && GhostBody != null)
			{
				bool vis = (fl & FVisible) != 0 && _havePose && !_hidden;
				for (int i = 0; i < GhostBody.Length; i++)
					if (GhostBody[i] != null) GhostBody[i].enabled = vis;
			}
		}

		/// <summary>
		/// Applies the same visibility rule as deserialisation at once, without waiting for the
		/// next sample.
		/// </summary>
		internal void SetHidden(bool hidden)
		{
			if (_hidden == hidden) return;
			_hidden = hidden;
			if (GhostBody == null) return;
			bool vis = (Flags & FVisible) != 0 && _havePose && !hidden;
			for (int i = 0; i < GhostBody.Length; i++)
				if (GhostBody[i] != null) GhostBody[i].enabled = vis;
		}

		/// <summary>
		/// Collapses each blend onto the latest sample so the next update does not interpolate from
		/// an older one.
		/// </summary>
		protected override void OnReplayReset()
		{
			_hipFrom = _hipTo;
			_aimFrom = _aimTo;
			_eyeFrom = _eyeTo;
			if (_track != null) _track.Settle();
		}

		/// <summary>
		/// Poses ghost bones in Order at the blended anchor plus each recorded offset. Bones the
		/// latest sample did not write, or that were never seen, keep their current pose.
		/// </summary>
		protected override void OnReplayUpdate(float t)
		{
			_t = t;
			if (!Ghost || !_havePose || GhostBones == null || Order == null || _set == null || _track == null) return;
			Vector3 hips = Vector3.Lerp(_hipFrom, _hipTo, t);
			for (int i = 0; i < Order.Length; i++)
			{
				int b = Order[i];
				Transform gb = GhostBones[b];
				if (gb == null || !_set[b] || !_track.Seen(b)) continue;
				gb.SetPositionAndRotation(hips + _track.Position(b, t), _track.Rotation(b, t));
			}
		}
	}

	/// <summary>
	/// Records a vehicle's root pose, the local poses of parts that have left their rest pose, and
	/// the texture offsets of animated UV materials.
	/// </summary>
	public sealed class KillcamVehicleRecorder : ReplayRecordableBehaviour
	{
		internal Vehicle Source;
		internal Transform[] Parts;
		// Spawn-local transform snapshots; a part still at this pose is not serialized.
		internal Vector3[] RestPos;
		internal Quaternion[] RestRot;
		internal Material[] UvMats;
		internal Renderer[] UvRenderers;
		internal int[] UvSlots;
		/// <summary>
		/// Latches per part: once a part has left its rest pose, it is written in every later
		/// sample.
		/// </summary>
		private bool[] _moving;

		internal bool Ghost;
		internal Transform GhostRoot;
		internal Transform[] GhostParts;
		internal Renderer[] GhostRenderers;
		internal Renderer[] GhostUvRenderers;
		internal Vector2[] UvScale;
		/// <summary>
		/// Indices of parts that ever moved, in the order they first moved.
		/// </summary>
		private readonly List<int> _movers = new List<int>();
		private Vector3 _pFrom, _pTo;
		private Quaternion _rFrom = Quaternion.identity, _rTo = Quaternion.identity;
		/// <summary>
		/// Parts the latest sample carried; only these are driven.
		/// </summary>
		private readonly List<int> _active = new List<int>();
		private bool _have;
		private float _t;
		private PoseTrack _parts;
		private MaterialPropertyBlock _block;
		internal Vector3 PositionNow { get { return Vector3.Lerp(_pFrom, _pTo, _t); } }

		/// <summary>
		/// Writes an active flag. For an active vehicle it then writes the world position (full
		/// precision) and rotation (half). Next comes the count of moved parts and, for each, its
		/// index, local rotation and position. Last are up to 255 UV offsets passed through
		/// KillcamParts.Wrap01.
		/// </summary>
		public override void OnReplaySerialize(ReplayState state)
		{
			Vehicle v = Source;
			bool active = v != null && v.gameObject.activeInHierarchy;
			state.Write(active);
			if (!active) return;
			Transform t = v.transform;
			state.Write(t.position);
			state.WriteHalf(t.rotation);
			int count = Parts != null ? Parts.Length : 0;
			if (_moving == null || _moving.Length != count) _moving = new bool[count];
			for (int i = 0; i < count; i++)
				if (!_moving[i] && Parts[i] != null && KillcamParts.PartMoved(Parts[i].localPosition,
					RestPos[i], Parts[i].localRotation, RestRot[i])) { _moving[i] = true; _movers.Add(i); }
			state.Write((ushort)_movers.Count);
			foreach (int i in _movers)
			{
				Transform part = Parts[i];
				state.Write((ushort)i);
				state.WriteHalf(part != null ? part.localRotation : RestRot[i]);
				state.WriteHalf(part != null ? part.localPosition : RestPos[i]);
			}
			int uvCount = UvMats != null ? Math.Min(255, UvMats.Length) : 0;
			state.Write((byte)uvCount);
			for (int i = 0; i < uvCount; i++)
			{
				Vector2 off = KillcamParts.Wrap01(UvMats[i] != null ? UvMats[i].mainTextureOffset : Vector2.zero);
				state.Write(off);
			}
		}

		/// <summary>
		/// Toggles the ghost renderers with the active flag, then reads the sample. Out-of-range
		/// part slots are still read so the stream stays aligned. UV offsets are set per material
		/// slot through a property block as _MainTex_ST = (scale.x, scale.y, offset.x, offset.y),
		/// leaving the shared material untouched.
		/// </summary>
		public override void OnReplayDeserialize(ReplayState state)
		{
			bool active = state.ReadBool();
			if (Ghost && GhostRenderers != null)
				for (int i = 0; i < GhostRenderers.Length; i++)
					if (GhostRenderers[i] != null) GhostRenderers[i].enabled = active;
			if (!active) return;
			int count = Parts != null ? Parts.Length : 0;
			if (_parts == null || _parts.Count != count) _parts = new PoseTrack(count);
			Vector3 pos = state.ReadVector3();
			Quaternion rot = state.ReadQuaternionHalf();
			// The first sample blends from itself.
			if (_have) { _pFrom = _pTo; _rFrom = _rTo; }
			else { _pFrom = pos; _rFrom = rot; _have = true; }
			_pTo = pos;
			_rTo = rot;
			_active.Clear();
			int moved = state.ReadUInt16();
			for (int i = 0; i < moved; i++)
			{
				int slot = state.ReadUInt16();
				Quaternion lr = state.ReadQuaternionHalf();
				Vector3 lp = state.ReadVector3Half();
				if (slot >= 0 && slot < count)
				{
					_parts.Push(slot, lp, lr);
					_active.Add(slot);
				}
			}
			int uvCount = state.ReadByte();
			for (int i = 0; i < uvCount; i++)
			{
				Vector2 off = state.ReadVector2();
				if (Ghost && GhostUvRenderers != null && i < GhostUvRenderers.Length
					&& GhostUvRenderers[i] != null)
				{
					if (_block == null) _block = new MaterialPropertyBlock();
					GhostUvRenderers[i].GetPropertyBlock(_block, UvSlots[i]);
					_block.SetVector("_MainTex_ST", new Vector4(UvScale[i].x, UvScale[i].y, off.x, off.y));
					GhostUvRenderers[i].SetPropertyBlock(_block, UvSlots[i]);
				}
			}
		}

		protected override void OnReplayReset()
		{
			_pFrom = _pTo;
			_rFrom = _rTo;
			if (_parts != null) _parts.Settle();
		}

		/// <summary>
		/// Moves the ghost root by the blended position and rotation, then sets the local poses of
		/// the parts carried by the latest sample.
		/// </summary>
		protected override void OnReplayUpdate(float t)
		{
			_t = t;
			if (!Ghost || !_have || GhostRoot == null) return;
			GhostRoot.SetPositionAndRotation(
				Vector3.Lerp(_pFrom, _pTo, t),
				Quaternion.Slerp(_rFrom, _rTo, t));
			if (_parts == null) return;
			foreach (int i in _active)
			{
				Transform p = GhostParts[i];
				if (p == null) continue;
				p.localPosition = _parts.Position(i, t);
				p.localRotation = _parts.Rotation(i, t);
			}
		}
	}

	/// <summary>
	/// Forwards Unity's per-frame callbacks to Killcam; created by Killcam.Ensure.
	/// </summary>
	public sealed class KillcamDriver : MonoBehaviour
	{
		void Update() { Killcam.Update(); }
		void LateUpdate() { Killcam.LateUpdate(); }
	}
}
