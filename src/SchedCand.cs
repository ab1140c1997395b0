/*
 * Plain record of an integer key with a float weight and an integer size.
 */
using MEC;
using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan
{
    public struct SchedCand
    {
        public int Key;
        public float Weight;
        public int Size;
    }
}
