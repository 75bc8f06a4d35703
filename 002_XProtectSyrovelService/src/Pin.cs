/*
 * Pin is a debouncing counter: it turns On only after maxcount Increments in a row and turns off
 * only after Decrements bring the count back to 0. Each call returns true only at such a switch.
 */
namespace XProtectSyrovelService
{
	public class Pin
	{
		private bool _on = false;
		/// <summary>
		/// -1 means no sample yet. Both methods treat it as 0, and a first Decrement only sets 0.
		/// </summary>
		private int _count = -1;
		private int _maxcount = 3;

		public Pin(int maxcount)
		{
			_maxcount = maxcount;
		}


		public bool Increment()
		{
			if (_count < 0)
			{
				_count = 0;
			}
			// With maxcount 2: Increment gives 1, then 2 and returns true. Further Increments
			// return false until Decrements reach 0.
			if (_count < _maxcount)
			{
				_count++;
				if (_count == _maxcount)
				{
					_on = true;
					return true;
				}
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
			if (_count > 0)
			{
				_count--;
				if (_count == 0)
				{
					_on = false;
					return true;
				}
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
