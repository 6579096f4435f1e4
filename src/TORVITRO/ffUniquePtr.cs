/*
 * Owns at most one value and passes it to the deleter when the value is replaced or when the
 * holder is disposed. Disposal and assignment lock on the deleter delegate.
 */
using System;

namespace TORVITRO
{
    public class ffUniquePtr<T> : IDisposable
    {
        bool hasValue;
        T value;
        readonly Action<T> deleter;

        public ffUniquePtr(T value, Action<T> deleter)
        {
            this.hasValue = true;
            this.value = value;
            this.deleter = deleter;
        }

        public ffUniquePtr(Action<T> deleter)
        {
            this.hasValue = false;
            this.value = default(T);
            this.deleter = deleter;
        }

        public void Dispose()
        {
            // hasValue is cleared before the deleter runs, so a second Dispose does nothing, even
            // if the first deleter call threw.
            lock (deleter)
            {
                if (hasValue)
                {
                    hasValue = false;
                    deleter(value);
                    value = default(T);
                }
            }
        }

        public bool HasValue { get { return hasValue; } }

        public T Value
        {
            get
            {
                // Reading an empty holder throws, including after Dispose.
                if (!hasValue)
                    throw new InvalidOperationException("ffUniquePtr object must have a value.");
                
                return value;
            }
            set
            {
                lock (deleter)
                {
                    // The old value is deleted before the new one is stored. Assigning the value
                    // already held passes it to the deleter and then keeps it.
                    if (hasValue)
                    {
                        deleter(this.value);
                    }

                    hasValue = true;
                    this.value = value;
                }
            }
        }
    }
}
