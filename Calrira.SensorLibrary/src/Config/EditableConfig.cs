/*
 * Adds a readable and settable value to a config. Each change made through SetValue runs under the
 * sensor's async lock, is validated first and is then announced through OnUpdated.
 */
using Calrira.SensorLibrary.Properties;
using Nito.AsyncEx;
using System;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Config {
    public abstract class EditableConfig<TValue, TMetadata> : Config<TValue, TMetadata>, IEditableConfig
        where TValue : IEquatable<TValue>
        where TMetadata : ConfigMetadata {

        protected abstract AsyncLock SensorLock { get; }

        public TValue Value => ValueInternal;

        public async Task SetValue(TValue value) {
            using (await SensorLock.LockAsync()) {
                // A value equal to the current one returns without validating or calling
                // OnUpdated, and OnUpdated runs while the lock is still held.
                if (!ValueInternal.Equals(value)) {
                    ValidateValueThrow(value);
                    ValueInternal = value;

                    await OnUpdated();
                }
            }
        }

        public abstract string SerializeValue(NumUnit unit);
        public abstract Task DeserializeValue(string value, NumUnit unit);

        protected abstract TValue ValueInternal { get; set; }

        protected abstract Task OnUpdated();

        public abstract T Visit<T>(IEditableConfigVisitor<T> visitor);
    }
}
