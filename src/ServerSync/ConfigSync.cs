/*
 * Holds configuration values that can take part in synchronization: assigning a local value either
 * writes the live value or sets the new value aside in LocalBaseValue. SyncedConfigEntry does this
 * for BepInEx ConfigEntry values, and CustomSyncedValue does it for custom typed values boxed
 * through CustomSyncedValueBase.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        /// <summary>
        /// Entries take part in synchronization unless this is set to false.
        /// </summary>
        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
        
        public object? LocalBaseValue;
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }
        
        /// <summary>
        /// While LocalBaseValue is null, the value goes straight into the wrapped ConfigEntry.
        /// Otherwise only LocalBaseValue changes, and Value keeps what it holds.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (LocalBaseValue == null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }
    
    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }

        /// <summary>
        /// Value is assigned after the base constructor has run, so the initial value is stored
        /// through BoxedValue.
        /// </summary>
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier,
            typeof(T), priority) => Value = value;

        public void AssignLocalValue(T value)
        {
            // Here localIsOwner picks the branch, not LocalBaseValue as in SyncedConfigEntry.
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
    
    
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
