/*
 * A byte enum of hit number kinds with None as zero, a labelled integer stat delta, and a text
 * line with a Worn flag.
 */
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
    public enum HitNumber : byte
    {
        None,
        Dealt,
        Taken,
        Healed,
    }

    public struct StatDelta
    {
        public string Label;
        public int Delta;
    }

    public struct SetPieceLine
    {
        public string Text;
        public bool Worn;
    }
}
