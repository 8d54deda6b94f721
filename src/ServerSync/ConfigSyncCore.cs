using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    internal class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> _entries = new();
        private readonly List<CustomSyncedValueBase> _customValues = new();
        private OwnConfigEntryBase _lockingEntry;

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            var synced = AddConfigEntry(lockingConfig);
            _lockingEntry = synced;
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value) => _customValues.Add(value);
    }

    internal abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;
        public object? LocalBaseValue;
        protected bool localIsOwner = true;
        private object? _boxedValue;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            Identifier = identifier;
            Type = type;
            Priority = priority;
            configSync.AddCustomValue(this);
        }

        public event Action? ValueChanged;

        public object? BoxedValue
        {
            get => _boxedValue;
            set
            {
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }
    }
}
