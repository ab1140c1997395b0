/*
 * Holds the voting settings with their defaults, copies them, and serializes them. Clamp coerces
 * unknown enum values and out-of-range numbers into supported ranges. Read runs Clamp after
 * parsing, so every deserialized rule set is bounded. Nomination is a plain record of who
 * nominated which map and mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValsaVan.Net {
	public sealed class VoteRules {
		public VoteWhat What = VoteWhat.MapAndMode;
		public bool InLobby = true;
		public bool AtEnd = true;
		public bool AutoStart;
		public int Seconds = 30;
		public int MapChoices = 5;
		public int ModeChoices = 3;
		public int SkipRecent = 2;
		public int Nominations = 1;
		public VotePool Pool = VotePool.AllMaps;
		public VotePick Pick = VotePick.LeastPlayed;
		public VoteTie Tie = VoteTie.Runoff;
		public bool RandomOption = true;
		public bool PlayAgain = true;
		public bool EndEarly = true;
		public bool ChangeVote = true;
		public bool LiveResults = true;
		public List<string> Modes = new List<string>();
		public bool Rtv = true;
		public int RtvPercent = 60;
		public int RtvDelay = 60;
		public bool RtvNow = true;
		public bool OnlyShared = true;
		public bool Scripted;

		public bool On { get { return What != VoteWhat.Off; } }
		/// <summary>
		/// MapAndMode enables both separate ballots. Combined enables neither of these and is
		/// reported only through IsCombined.
		/// </summary>
		public bool HasMapBallot { get { return What == VoteWhat.Map || What == VoteWhat.MapAndMode; } }
		public bool HasModeBallot { get { return What == VoteWhat.Mode || What == VoteWhat.MapAndMode; } }
		public bool IsCombined { get { return What == VoteWhat.Combined; } }

		/// <summary>
		/// MemberwiseClone alone would share the Modes list. Copying it lets the clone's modes be
		/// edited without changing the source.
		/// </summary>
		public VoteRules Clone() {
			var c = (VoteRules)MemberwiseClone();
			c.Modes = new List<string>(Modes);
			return c;
		}

		/// <summary>
		/// Unknown enum values fall back to fixed defaults, and for What that default is Off, which
		/// disables voting. Example: Seconds 5 becomes 10 and MapChoices 12 becomes 9.
		/// </summary>
		public void Clamp() {
			if (!System.Enum.IsDefined(typeof(VoteWhat), What)) What = VoteWhat.Off;
			if (!System.Enum.IsDefined(typeof(VotePool), Pool)) Pool = VotePool.AllMaps;
			if (!System.Enum.IsDefined(typeof(VotePick), Pick)) Pick = VotePick.LeastPlayed;
			if (!System.Enum.IsDefined(typeof(VoteTie), Tie)) Tie = VoteTie.Runoff;
			Seconds = Mathf.Clamp(Seconds, 10, 180);
			MapChoices = Mathf.Clamp(MapChoices, 2, 9);
			ModeChoices = Mathf.Clamp(ModeChoices, 2, 8);
			SkipRecent = Mathf.Clamp(SkipRecent, 0, 5);
			Nominations = Mathf.Clamp(Nominations, 0, 3);
			RtvPercent = Mathf.Clamp(RtvPercent, 10, 100);
			RtvDelay = Mathf.Clamp(RtvDelay, 0, 900);
		}

		/// <summary>
		/// The byte-wide fields rely on Clamp's ranges to fit, for example Seconds up to 180 fits
		/// in one byte. RtvDelay needs a U16 because it can reach 900. Only the first 32 modes are
		/// sent.
		/// </summary>
		public void Write(PWriter w) {
			w.U8((byte)What); w.Bool(InLobby); w.Bool(AtEnd); w.Bool(AutoStart);
			w.U8((byte)Seconds); w.U8((byte)MapChoices); w.U8((byte)ModeChoices);
			w.U8((byte)SkipRecent); w.U8((byte)Nominations); w.U8((byte)RtvPercent);
			w.U16((ushort)RtvDelay);
			w.U8((byte)Pool); w.U8((byte)Pick); w.U8((byte)Tie);
			w.Bool(RandomOption); w.Bool(PlayAgain); w.Bool(EndEarly); w.Bool(ChangeVote);
			w.Bool(LiveResults); w.Bool(Rtv); w.Bool(RtvNow); w.Bool(OnlyShared); w.Bool(Scripted);
			int n = Mathf.Min(Modes.Count, 32);
			w.U8((byte)n);
			for (int i = 0; i < n; i++) w.Str(Modes[i], 128);
		}
		/// <summary>
		/// Fields are read in the same order Write emits them. Clamp then repairs any out-of-range
		/// values received.
		/// </summary>
		public static VoteRules Read(ref PReader r) {
			var v = new VoteRules();
			v.What = (VoteWhat)r.U8(); v.InLobby = r.Bool(); v.AtEnd = r.Bool(); v.AutoStart = r.Bool();
			v.Seconds = r.U8(); v.MapChoices = r.U8(); v.ModeChoices = r.U8();
			v.SkipRecent = r.U8(); v.Nominations = r.U8(); v.RtvPercent = r.U8();
			v.RtvDelay = r.U16();
			v.Pool = (VotePool)r.U8(); v.Pick = (VotePick)r.U8(); v.Tie = (VoteTie)r.U8();
			v.RandomOption = r.Bool(); v.PlayAgain = r.Bool(); v.EndEarly = r.Bool(); v.ChangeVote = r.Bool();
			v.LiveResults = r.Bool(); v.Rtv = r.Bool(); v.RtvNow = r.Bool(); v.OnlyShared = r.Bool(); v.Scripted = r.Bool();
			int n = r.U8();
			for (int i = 0; i < n; i++) v.Modes.Add(r.Str());
			v.Clamp();
			return v;
		}
	}

	public sealed class Nomination {
		public int Conn;
		public string By = "";
		public string Map = "";
		public string Mode = "";
	}
}
