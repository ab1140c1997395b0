// Stand-in for Anti-Cheat Toolkit (CodeStage.AntiCheat.ObscuredTypes.ObscuredFloat): a float kept in
// memory only XOR-ed with a random key, so a memory scan for the value finds nothing, plus a check
// word; a read whose check fails (the hidden bits were edited) is reported to ObscuredCheatingDetector.
using System;
using System.Numerics;
using CodeStage.AntiCheat.Detectors;

namespace CodeStage.AntiCheat.ObscuredTypes
{
    public struct ObscuredFloat
    {
        private int m_Key;
        private int m_Hidden;
        private int m_Check;

        public static implicit operator ObscuredFloat(float value)
        {
            int key = System.Random.Shared.Next(1, int.MaxValue);
            int hidden = BitConverter.SingleToInt32Bits(value) ^ key;
            return new ObscuredFloat { m_Key = key, m_Hidden = hidden, m_Check = Check(hidden, key) };
        }

        public static implicit operator float(ObscuredFloat value)
        {
            if (value.m_Check != Check(value.m_Hidden, value.m_Key)) ObscuredCheatingDetector.OnTamperFound();
            return BitConverter.Int32BitsToSingle(value.m_Hidden ^ value.m_Key);
        }

        // Zero for default(ObscuredFloat), so an unset value reads as 0 without a false alarm.
        private static int Check(int hidden, int key) =>
            unchecked((int)BitOperations.RotateLeft((uint)hidden, 11) ^ key * 0x2F0B3C1B);
    }
}
