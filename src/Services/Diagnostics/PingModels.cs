namespace DallaTo.Services.Diagnostics
{
    /// <summary>Servidor de referencia para la prueba de ping.</summary>
    public class PingServer
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; }
        public string Host { get; set; }
        public string Game { get; set; }
    }

    /// <summary>Resultado de medir un servidor: latencias en ms, jitter y perdida.</summary>
    public class PingResult
    {
        public string Name { get; set; }
        public string Region { get; set; }
        public string Host { get; set; }
        public string Ip { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public int LossPercent { get; set; }
        public double MinMs { get; set; }
        public double MaxMs { get; set; }
        public double AvgMs { get; set; }
        public double JitterMs { get; set; }
        public bool TcpFallback { get; set; }
        public string Error { get; set; }

        /// <summary>Hubo al menos una respuesta (ICMP o TCP).</summary>
        public bool Ok { get { return Received > 0; } }

        /// <summary>
        /// Para gaming lo ideal es menos de 40 ms, jitter bajo y 0% de perdida. Ejemplo: 35 ms,
        /// 3 ms de jitter y 0% da "Excelente"; 90 ms da "Aceptable".
        /// </summary>
        public string Quality
        {
            get
            {
                if (!Ok) return "Sin respuesta";
                if (AvgMs < 40 && JitterMs < 10 && LossPercent == 0) return "Excelente";
                if (AvgMs < 80 && JitterMs < 20 && LossPercent <= 2) return "Buena";
                if (AvgMs < 150 && LossPercent <= 10) return "Aceptable";
                return "Mala";
            }
        }
    }
}
