/*
 * Holds one divider entry, which pairs an integer index with a string value.
 */
using System;

namespace Belrotor.PcPos.Core
{
    public class MultiMerchantPosDevider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }
}
