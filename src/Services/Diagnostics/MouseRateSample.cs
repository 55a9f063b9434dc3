using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaTo.Services.Diagnostics
{
    /// <summary>
    /// Una lectura del medidor de polling: tasa en Hz, intervalo mediano y jitter en ms, calculados
    /// sobre los instantes (ms) de los ultimos reportes del mouse.
    /// </summary>
    public class MouseRateSample
    {
        /// <summary>Un hueco mayor que esto es una pausa del movimiento, no un intervalo de polling.</summary>
        public const double MaxGapMs = 50;
        /// <summary>Intervalos minimos para que la lectura cuente.</summary>
        public const int MinIntervals = 16;

        public double Rate { get; private set; }
        public double MedianInterval { get; private set; }
        public double Jitter { get; private set; }
        public int InjectedEvents { get; private set; }
        public bool HasData { get; private set; }

        /// <summary>
        /// La tasa es intervalos / tiempo en movimiento, no 1000 / mediana: si la ventana recibe
        /// los mensajes en rafagas, la suma de los intervalos sigue siendo el tiempo real. Ejemplo:
        /// reportes cada 1 ms dan 1000 Hz, mediana 1.00 y jitter 0. El jitter es la desviacion
        /// estandar de los intervalos.
        /// </summary>
        public static MouseRateSample From(IList<double> timesMs, int injectedEvents)
        {
            var sample = new MouseRateSample { InjectedEvents = injectedEvents };
            var gaps = new List<double>();
            for (int i = 1; i < timesMs.Count; i++)
            {
                double gap = timesMs[i] - timesMs[i - 1];
                if (gap >= 0 && gap <= MaxGapMs) gaps.Add(gap);
            }
            double total = gaps.Sum();
            if (gaps.Count < MinIntervals || total <= 0) return sample;

            sample.HasData = true;
            sample.Rate = gaps.Count * 1000.0 / total;
            var sorted = gaps.OrderBy(g => g).ToList();
            int mid = sorted.Count / 2;
            sample.MedianInterval = sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
            double mean = total / gaps.Count;
            sample.Jitter = Math.Sqrt(gaps.Sum(g => (g - mean) * (g - mean)) / gaps.Count);
            return sample;
        }
    }
}
