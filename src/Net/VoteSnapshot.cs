/*
 * Serializes the state of a vote round for sending over the network, with candidates nested in
 * ballots and ballots nested in a snapshot. Each class's Write and Read must handle the same
 * fields in the same order, so a change to one must be made to the other. Numbers are clamped to
 * the width of the wire field before being written, so an oversized value is sent as the field's
 * maximum instead of wrapping. Each list is sent as a one-byte count followed by its items.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValsaVan.Net {
	public sealed class VoteCandidate {
		public string Map = "";
		public string Mode = "";
		public string ModTitle = "";
		public string NominatedBy = "";
		public ulong Workshop;
		public CandFlags Flags;
		public int Votes;
		public int Missing;

		/// <summary>
		/// Tests for any overlap, so passing several flags combined returns true if at least one of
		/// them is set.
		/// </summary>
		public bool Is(CandFlags f) { return (Flags & f) != 0; }
		/// <summary>
		/// A shallow copy is enough because every field is a string or a value type.
		/// </summary>
		public VoteCandidate Clone() { return (VoteCandidate)MemberwiseClone(); }

		/// <summary>
		/// Mode ballots show only the upper-cased mode. Otherwise the flags are checked in order
		/// RandomPick, KeepPlaying, PlayAgain, and the mode is appended only on Combined ballots.
		/// Example: Map "dust", Mode "ctf", PlayAgain, Combined gives "PLAY AGAIN: dust  -  CTF".
		/// </summary>
		public string Title(BallotType t) {
			if (t == BallotType.Mode) return Mode.ToUpperInvariant();
			string m = Is(CandFlags.RandomPick) ? "RANDOM MAP"
				: Is(CandFlags.KeepPlaying) ? "KEEP PLAYING " + Map
				: Is(CandFlags.PlayAgain) ? "PLAY AGAIN: " + Map : Map;
			return t == BallotType.Combined && Mode.Length > 0 && !Is(CandFlags.KeepPlaying)
				? m + "  -  " + Mode.ToUpperInvariant() : m;
		}

		/// <summary>
		/// Example: Votes 70000 is sent as 65535 and Missing -3 as 0.
		/// </summary>
		public void Write(PWriter w) {
			w.Str(Map, 256); w.Str(Mode, 128); w.Str(ModTitle, 128); w.Str(NominatedBy, 64);
			w.U64(Workshop); w.U8((byte)Flags);
			w.U16((ushort)Mathf.Clamp(Votes, 0, 65535));
			w.U8((byte)Mathf.Clamp(Missing, 0, 255));
		}
		public static VoteCandidate Read(ref PReader r) {
			return new VoteCandidate {
				Map = r.Str(), Mode = r.Str(), ModTitle = r.Str(), NominatedBy = r.Str(),
				Workshop = r.U64(), Flags = (CandFlags)r.U8(), Votes = r.U16(), Missing = r.U8(),
			};
		}
	}

	public sealed class VoteBallot {
		public BallotType Type;
		public List<VoteCandidate> Cands = new List<VoteCandidate>();
		public Dictionary<int, int> Choice = new Dictionary<int, int>();
		/// <summary>
		/// Stays -1 until it is set, and is sent as a signed 16-bit value so that -1 survives the
		/// round trip.
		/// </summary>
		public int Winner = -1;

		public string Heading {
			get { return Type == BallotType.Map ? "MAP" : Type == BallotType.Mode ? "GAME MODE" : "MAP + MODE"; }
		}
	}

	public sealed class VoteSnapshot {
		public int Id;
		public VoteKind Kind;
		public VoteStage Stage;
		public float SecondsLeft;
		public int Eligible;
		public int Voted;
		public bool LiveResults;
		public bool ChangeVote;
		public string Result = "";
		public List<VoteBallot> Ballots = new List<VoteBallot>();
		public List<int> Mine = new List<int>();             // one entry per ballot
		public List<string> NomTitles = new List<string>();
		public List<string> NomBy = new List<string>();
		public bool RtvOn;
		public int RtvVotes;
		public int RtvNeeded;
		public float RtvOpensIn;
		public bool MyRtv;
		public int MyNominations;
		public int MaxNominations;

		/// <summary>
		/// Open, Runoff and HostPick count as running. Every other stage is treated as inactive.
		/// </summary>
		public bool Active { get { return Stage == VoteStage.Open || Stage == VoteStage.Runoff || Stage == VoteStage.HostPick; } }

		public void Write(PWriter w) {
			w.I32(Id);
			w.U8((byte)Kind);
			w.U8((byte)Stage);
			// Sent in tenths of a second. Example: 12.34 becomes 123 and reads back as 12.3.
			// Values above 6553.5 seconds are capped.
			w.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(SecondsLeft * 10), 0, 65535));
			w.U8((byte)Mathf.Clamp(Eligible, 0, 255));
			w.U8((byte)Mathf.Clamp(Voted, 0, 255));
			w.Bool(LiveResults);
			w.Bool(ChangeVote);
			w.Str(Result, 256);
			w.U8((byte)Ballots.Count);
			for (int i = 0; i < Ballots.Count; i++) {
				VoteBallot b = Ballots[i];
				w.U8((byte)b.Type);
				w.I16((short)b.Winner);
				w.U8((byte)b.Cands.Count);
				foreach (VoteCandidate c in b.Cands) c.Write(w);
				// If Mine is shorter than Ballots, -1 is sent for the missing ballots, so Read
				// always builds one Mine entry per ballot.
				w.I16((short)(i < Mine.Count ? Mine[i] : -1));
			}
			w.U8((byte)NomTitles.Count);
			// NomBy is indexed by NomTitles positions, so both lists must have the same length.
			for (int i = 0; i < NomTitles.Count; i++) { w.Str(NomTitles[i], 256); w.Str(NomBy[i], 64); }
			w.Bool(RtvOn);
			w.U8((byte)Mathf.Clamp(RtvVotes, 0, 255));
			w.U8((byte)Mathf.Clamp(RtvNeeded, 0, 255));
			// Rounded to whole seconds.
			w.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(RtvOpensIn), 0, 65535));
			w.Bool(MyRtv);
			w.U8((byte)MyNominations);
			w.U8((byte)MaxNominations);
		}

		public static VoteSnapshot Read(ref PReader r) {
			var s = new VoteSnapshot {
				Id = r.I32(),
				Kind = (VoteKind)r.U8(),
				Stage = (VoteStage)r.U8(),
				SecondsLeft = r.U16() / 10f,
				Eligible = r.U8(),
				Voted = r.U8(),
				LiveResults = r.Bool(),
				ChangeVote = r.Bool(),
				Result = r.Str(),
			};
			int nb = r.U8();
			for (int i = 0; i < nb; i++) {
				var b = new VoteBallot { Type = (BallotType)r.U8(), Winner = r.I16() };
				int nc = r.U8();
				for (int j = 0; j < nc; j++) b.Cands.Add(VoteCandidate.Read(ref r));
				s.Ballots.Add(b);
				// Mine is read after each ballot's candidates, matching Write.
				s.Mine.Add(r.I16());
			}
			int nn = r.U8();
			for (int i = 0; i < nn; i++) { s.NomTitles.Add(r.Str()); s.NomBy.Add(r.Str()); }
			s.RtvOn = r.Bool();
			s.RtvVotes = r.U8();
			s.RtvNeeded = r.U8();
			s.RtvOpensIn = r.U16();
			s.MyRtv = r.Bool();
			s.MyNominations = r.U8();
			s.MaxNominations = r.U8();
			return s;
		}
	}
}
