/*
 * Gives CustomSyncedValueBase a typed face: Value reads and writes the base's boxed object as T,
 * and the constructor passes typeof(T) and priority to the base before setting the starting value.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        // The cast expects BoxedValue to hold a T.
        get => (T)BoxedValue; 
        set => BoxedValue = value!;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
    {
        Value = value;
    }

    public void AssignLocalValue(T value)
    {
        // Only when localIsOwner is set does the value go to Value; otherwise it is kept in
        // LocalBaseValue.
        if (localIsOwner)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}
