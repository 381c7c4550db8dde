/*
 * Wraps one monitor feature as a toggle row, holding its code, name, current percentage and
 * enabled flag. Code 16 is treated specially: it reports as brightness, always counts as enabled
 * and cannot be toggled. The constructor takes the starting percentage from the feature.
 * ApplyFeature later refreshes the name and percentage from a newer reading and raises change
 * notifications so bound views update.
 */
using System;
using Adapters;
using StringTables;
using PrideRen.App.Mvvm;
using PrideRen.App.Services;
using PrideRen.Core.Models;
#nullable enable

namespace PrideRen.App.ViewModels
{
    public sealed class FeatureToggleViewModel : ObservableObject
    {
        private readonly byte code;
        private string name;
        private bool isEnabled;
        private uint currentPercentage;

        public byte Code => code;

        public string Name => CodeLabels.LocalizedLabel(Code, name);

        /// <summary>
        /// X2 formats the code as two uppercase hex digits, so code 16 shows as 10 after the
        /// prefix.
        /// </summary>
        public string CodeText => $"{StringTable.LoadString3814()}{Code:X2}";

        public uint CurrentPercentage
        {
            get => currentPercentage;
            // The setter raises no change notification, so ApplyFeature raises its notifications
            // itself after assigning.
            private set => currentPercentage = value;
        }

        public string CurrentValue => $"{CurrentPercentage}{AppText.Percent}";

        public bool CanToggle => Code != 16;

        public bool IsEnabled
        {
            get => Code == 16 || isEnabled;
            set
            {
                // Writes are ignored for code 16, so its IsEnabled stays true and no notification
                // is raised.
                if (Code == 16)
                {
                    return;
                }

                Set(ref isEnabled, value, nameof(IsEnabled));
            }
        }

        public bool IsRare => !CodeLabels.IsKnownCode(Code);

        public bool IsBrightness => Code == 16;

        public bool IsVolume => CodeLabels.IsSpecialCode(Code);

        public bool IsRedChannel => ColorChannelCodes.IsRedCode(Code);

        public bool IsGreenChannel => ColorChannelCodes.IsGreenCode(Code);

        public bool IsBlueChannel => ColorChannelCodes.IsBlueCode(Code);

        public FeatureToggleViewModel(MonitorFeature feature, bool enabled)
        {
            code = feature.Code;
            name = feature.Name;
            // A feature without a percentage is rejected here, while ApplyFeature accepts one by
            // keeping the old value.
            CurrentPercentage = feature.Percentage ?? throw new ArgumentException("Monitor-Funktion hat keinen Prozentwert.", nameof(feature));
            isEnabled = feature.Code == 16 || enabled;
        }

        internal void ApplyFeature(MonitorFeature feature)
        {
            name = feature.Name;
            // A missing percentage in the update keeps the previous value, so 40 stays 40 when the
            // new reading has none.
            CurrentPercentage = feature.Percentage ?? CurrentPercentage;
            Raise(nameof(Name));
            // The other two notifications use property names loaded from the string table.
            Raise(StringTable.LoadString3816());
            Raise(StringTable.LoadString3817());
        }

        public void RefreshLocalization() => Raise(nameof(Name));
    }
}
