/*
 * Converts between a linear volume factor and a slider position through a decibel scale from -60
 * dB to 0 dB, so equal slider steps give equal steps in decibels rather than in amplitude. For the
 * same min and max, TrackValueToVolume and ChangeVolumeToValue invert each other.
 */
using System;

namespace Plugin.Services
{
    public class PlayerVolumeHelper
    {
        private const double LOG_2_DB   = 8.685889638065037;/* 20.0 / ln(10) */
        private const double DB_2_LOG   = 0.11512925464970228; /* 1 / LOG_2_DB */
        public static double LinearToDecibels(double lin)
        {

            return Math.Log(lin) * LOG_2_DB
;
        }
        public static double DecibelsToLinear(double dB)
        {
            return Math.Exp(dB * DB_2_LOG);
        }
        public static double TrackValueToVolume(double min, double max, double value)
        {
            double min_db, max_db;
            double normalized;

            min_db = -60;
            max_db = 0;

            // Maps min..max linearly onto -60..0 dB. For example, min 0, max 100 and value 50 give
            // -30 dB, which DecibelsToLinear turns into about 0.0316.
            normalized = (value - min) / (max - min) * (max_db- min_db) + min_db;

            return DecibelsToLinear(normalized);
        }

        /// <summary>
        /// Changes the volume to value.
        /// Refs:https://docs.huihoo.com/doxygen/pulseaudio/2.1/mixer_8c_source.html
        /// </summary>
        
        public static double ChangeVolumeToValue(double min, double max, double volume)
        {
            double min_db, max_db;
            double range;

            min_db = -60;
            max_db = 0;

            range =  max - min;

            
            // A volume of 0 gives negative infinity, and volumes below 0.001 (-60 dB) map below
            // min. For example, 0.0316 gives about -30 dB, which with min 0 and max 100 becomes
            // 50.
            return ((LinearToDecibels(volume) - min_db ) / (max_db - min_db)) * range + min;
        }
    
    }
}
