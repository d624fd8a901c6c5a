using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class InfoDetailsValueConverter : MvxValueConverter<IInfoDetails, String>
    {
        protected override string Convert(IInfoDetails value, Type targetType, object parameter, CultureInfo culture)
        {
            // Disabled or missing details show nothing rather than a partial line.
            if (value == null || !value.Enabled)
                return string.Empty;

            // With no codec and all numeric fields zero there is nothing worth showing, so the
            // line is blanked.
            if (string.IsNullOrEmpty(value.CodecName) && value.SampleRate == 0 && value.BitDepth == 0 && value.BitRate == 0)
                return string.Empty;

            // Convert Hz to kHz/MHz - keep out of localisation as these units are the same in all languages
            double sampleRate = value.SampleRate / 1000.0;
            String sampleUnits = "kHz";
            // Rates of 1000 kHz and above switch to MHz rounded to one decimal, e.g. 2822400 Hz
            // gives 2822.4 kHz, then 2.8 MHz.
            if (sampleRate >= 1000.0)
            {
                sampleRate = Math.Round((sampleRate / 1000.0), 1);
                sampleUnits = "MHz";
            }

            // Convert bps to kbps/Mbps - keep out of localisation as these units are the same in all languages
            double bitRate = value.BitRate / 1000.0;
            String bitUnits = "kbps";

            // Same scaling for bit rate, e.g. 1411200 bps gives 1411.2 kbps, then 1.4 Mbps.
            if (bitRate >= 1000.0)
            {
                bitRate = Math.Round((bitRate / 1000.0), 1);
                bitUnits = "Mbps";
            }

            // Bit depth is shown only for lossless streams, e.g. "FLAC 44.1 kHz/16 bit 1411.2
            // kbps".
            return value.Lossless ? $"{value.CodecName} {sampleRate} {sampleUnits}/{value.BitDepth} bit {bitRate} {bitUnits}" : $"{value.CodecName} {sampleRate} {sampleUnits} {bitRate} {bitUnits}";
        }
    }
}
