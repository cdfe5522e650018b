using System;
using System.Linq;

namespace InovarMais.Core.Extensions
{
    public static class ValueExtensions
    {
        /// <summary>True when the day lies between the two days, both included.</summary>
        public static bool IsBetween(this DateTime value, DateTime inicio, DateTime fim)
        {
            return value.Date >= inicio.Date && value.Date <= fim.Date;
        }

        /// <summary>The day as dd-MM-yyyy.</summary>
        public static string To_ddmmyyyy_ZeroPadded(this DateTime value)
        {
            return value.ToString("dd-MM-yyyy");
        }

        /// <summary>The date and time as dd-MM-yyyy HH:mm:ss, or the given text when there is none.</summary>
        public static string To_ddmmyyyyhhmmss(this DateTime? value, string seNulo)
        {
            return value?.ToString("dd-MM-yyyy HH:mm:ss") ?? seNulo;
        }

        /// <summary>"Sim" or "Não".</summary>
        public static string ToHumanString(this bool value)
        {
            return value ? "Sim" : "Não";
        }

    }
}
