/*
 * Base for one frame part: a name, a MaxLength width and an Order that fixes its position in the
 * frame. Comparison and equality both look only at Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrotor.PcPos.Core.MessageEngine
{
    internal abstract class MessageBuilder : IComparer<MessageBuilder>, IEquatable<MessageBuilder>
    {
        public int Order { get; set; }

        public abstract int Length { get;  }

        public string Name { get; set; }

        public int MaxLength { get; set; }

        public int Compare(MessageBuilder x, MessageBuilder y)
        {
            return x.Order.CompareTo(y.Order);
        }

        /// <summary>
        /// Two builders with the same Order are equal whatever their names or data, so AddToFrame's
        /// Contains check turns away a second part at an Order already used.
        /// </summary>
        public bool Equals(MessageBuilder other)
        {
            return Order.Equals(other.Order);
        }
    }
}
