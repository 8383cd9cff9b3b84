/*
 * Keeps a boolean "maximum" config entry and a float percentage entry in agreement in both
 * directions. Checking maximum sets the percentage to 100, and unchecking it restores the last
 * value below 100. Editing the percentage normalizes it and sets maximum exactly when the value
 * reaches 100. The updating flag stops each handler's own writes from re-entering the other
 * handler, and Dispose detaches both handlers.
 */
using System;
using BepInEx.Configuration;

namespace WinnowingTrialPrep
{
    sealed class LinkedPercentage : IDisposable
    {
        public ConfigEntry<bool> Maximum { get; }
        public ConfigEntry<float> Percent { get; }

        bool updating;
        /// <summary>
        /// This value is restored when maximum is unchecked while the percentage sits at 100. It
        /// stays 50 until a value below 100 has been seen.
        /// </summary>
        float lastCustom = 50f;

        public LinkedPercentage(ConfigEntry<bool> maximum, ConfigEntry<float> percent)
        {
            Maximum = maximum;
            Percent = percent;
            SetFromPercent();
            Maximum.SettingChanged += MaximumChanged;
            Percent.SettingChanged += PercentChanged;
        }

        void MaximumChanged(object sender, EventArgs args)
        {
            if (updating) return;
            updating = true;
            try
            {
                if (Maximum.Value)
                {
                    if (Percent.Value < 100f) lastCustom = PercentMath.Normalize(Percent.Value);
                    Percent.Value = 100f;
                }
                else if (Percent.Value >= 100f) Percent.Value = lastCustom;
            }
            finally { updating = false; }
        }

        void PercentChanged(object sender, EventArgs args)
        {
            if (!updating) SetFromPercent();
        }

        void SetFromPercent()
        {
            updating = true;
            try
            {
                Percent.Value = PercentMath.Normalize(Percent.Value);
                Maximum.Value = Percent.Value >= 100f;
                if (!Maximum.Value) lastCustom = Percent.Value;
            }
            finally { updating = false; }
        }

        public void Dispose()
        {
            Maximum.SettingChanged -= MaximumChanged;
            Percent.SettingChanged -= PercentChanged;
        }
    }
}
