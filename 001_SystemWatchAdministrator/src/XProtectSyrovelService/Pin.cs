/*
 * Counts up and down between 0 and a maximum and tracks an on state that switches at the two ends.
 * `Increment` and `Decrement` return true only on the call that reaches the maximum or zero. For
 * example, with a maximum of 3, three increments return false, false, true.
 */
namespace XProtectSyrovelService
{
    public class Pin
    {
        bool _on = false;
        /// <summary>
        /// A value of -1 marks a counter that has never been moved; the first call of either method
        /// sets it to 0.
        /// </summary>
        int _count = -1;
        int _maxcount = 3;
        public Pin(int maxcount)
        {
            _maxcount = maxcount;
        }

        public bool Increment()
        {
            if (_count < 0)
                _count = 0;
            // With a maximum of 0, this returns false at once, so `On` is never set.
            if (_count >= _maxcount)
                return false;
            _count++;
            if (_count == _maxcount)
            {
                _on = true;
                return true;
            }
            return false;
        }

        public bool Decrement()
        {
            if (_count < 0)
            {
                _count = 0;
                return false;
            }
            if (_count == 0)
                return false;
            _count--;
            // This returns true whenever the count drops to zero, even when `On` was never set,
            // for example after one `Increment` and one `Decrement`.
            if (_count == 0)
            {
                _on = false;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            _on = false;
            _count = 0;
        }

        public bool On { get { return _on; } }
        public int Value { get { return _count; } }
    }
}
