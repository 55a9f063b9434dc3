using System.Windows;
using System.Windows.Controls;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// Resultado de un test de rendimiento que se le informa al orquestador:
    /// que se mide, el valor formateado y el numerico para saber si domina.
    public class TestOutcome
    {
        /// <summary>
        /// Numeric carries the raw value, such as an average in ms, while ValueText carries the
        /// rounded display form.
        /// </summary>
        public string TestId { get; set; }
        public string TestName { get; set; }
        public string ValueText { get; set; }
        public double Numeric { get; set; }
        public string Details { get; set; }
        public bool IsBest { get; set; }
    }
}
