/*
 * Keeps only the most recent values added, up to a fixed capacity; once full, each new value
 * overwrites the oldest one. `_start` is the slot the next `Add` writes to, and `_count` grows
 * until it reaches `_size` and then stays there. `Get`, enumeration and `ToString` all read the
 * values oldest first. They start at slot 0 while the buffer is not yet full, and at `_start` once
 * it is full.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZALVAVIA.eValidator.Categorization.Utils
{
    internal class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly int _size;
        private readonly T[] _data;

        private int _count;
        private int _start;

        public CircularBuffer(int size)
        {
            _size = size;
            _data = new T[size];
        }

        public void Add(T value)
        {
            _data[_start] = value;
            _start += 1;
            if (_start >= _size)
            {
                _start = 0;
            }
            // `_count` stops growing at `_size`, so after the buffer fills it means "full" rather
            // than "total added".
            if (_count < _size)
            {
                _count += 1;
            }
        }

        public T Get(int i)
        {
            if (i >= _count)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Once the buffer is full, `_start` points at the oldest value. For example, with size
            // 3, adding a, b, c and d leaves `_data` as [d, b, c] with `_start` = 1, so `Get(0)`
            // returns b.
            return _data[((_count < _size ? 0 : _start) + i) % _size];
        }

        public Boolean IsFull()
        {
            return _count == _size;
        }

        private IEnumerable<T> EnumerateValues()
        {
            for (int i = (_count < _size ? 0 : _start), j = 0; j < _count; i += 1, j++)
            {
                // Wraps the physical index back to slot 0 when the logical walk runs past the end
                // of the array.
                if (i >= _size)
                {
                    i = 0;
                }
                yield return _data[i];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return EnumerateValues().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();

            foreach (var value in EnumerateValues())
            {
                // Values are appended with no separator between them.
                builder.Append(value);
            }

            return builder.ToString();
        }
    }
}
