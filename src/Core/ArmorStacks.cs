using System;
using System.Collections.Generic;

namespace SpellBrigadeElements.Core
{
    // Timed stacks with a fixed duration and an optional cap
    // (at the cap, a new stack replaces the soonest-to-expire).
    public sealed class ArmorStacks
    {
        private readonly List<float> _expiries = new List<float>();
        public int Count => _expiries.Count;

        // Adds one stack (refresh-oldest-at-cap); returns the change in the stack count.
        public int Add(float now, float seconds, int cap)
        {
            int before = _expiries.Count;
            cap = Math.Max(0, cap);
            // Duration is at least 0.1s, so seconds 0 at now 5 expires at 5.1.
            float exp = now + Math.Max(0.1f, seconds);
            if (cap > 0 && _expiries.Count < cap)
            {
                _expiries.Add(exp);
            }
            else if (cap > 0)
            {
                // At the cap, the soonest-to-expire entry is overwritten, so the count stays
                // unchanged.
                int oldest = 0;
                for (int i = 1; i < _expiries.Count; i++) if (_expiries[i] < _expiries[oldest]) oldest = i;
                _expiries[oldest] = exp;
            }
            // Trims when the cap has dropped below the number held, and a cap of 0 empties the
            // list, so the returned change can be negative.
            while (_expiries.Count > cap)
            {
                int oldest = 0;
                for (int i = 1; i < _expiries.Count; i++) if (_expiries[i] < _expiries[oldest]) oldest = i;
                _expiries.RemoveAt(oldest);
            }
            return _expiries.Count - before;
        }

        // Drop expired stacks; returns how many were removed.
        public int Expire(float now) => _expiries.RemoveAll(e => e <= now);

        // Remove all stacks; returns how many were removed.
        public int Clear()
        {
            int n = _expiries.Count;
            _expiries.Clear();
            return n;
        }
    }
}
