/*
 * Defines the test catalog entry, a saved test result and the container that holds saved results.
 * TestDef works out its scoring direction from the Direction string, and a new TestRecordStore
 * starts at version 1 with an empty record list.
 */
using System;
using System.Collections.Generic;

namespace DallaTo.Services.Diagnostics
{
    // ---------------------------------------------------------------------
    // Modelos para el módulo «Pruebas»
    // ---------------------------------------------------------------------
    public class TestDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortDesc { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }        // icono Lucide en kebab-case
        public string Direction { get; set; } = "high"; // high, low, neutral
        public string Group { get; set; }
        public string Metric { get; set; }
        public string Instructions { get; set; }

        /// <summary>
        /// The match is exact and case-sensitive, so "High" counts as neither direction.
        /// </summary>
        public bool HigherIsBetter { get { return Direction == "high"; } }
        public bool LowerIsBetter { get { return Direction == "low"; } }
        public string DirectionLabel
        {
            get
            {
                // Low is checked first, though no single Direction value can satisfy both. Any
                // value other than "high" or "low", including null, reads as unscored.
                if (LowerIsBetter) return "menos es mejor";
                if (HigherIsBetter) return "mas es mejor";
                return "sin puntaje";
            }
        }
    }

    public class TestRecord
    {
        public string TestId { get; set; }
        public string TestName { get; set; }
        public string ValueText { get; set; }
        public double Numeric { get; set; }
        public string Details { get; set; }
        public string CreatedAt { get; set; }
    }

    public class TestRecordStore
    {
        public int Version { get; set; } = 1;
        public List<TestRecord> Records { get; set; } = new List<TestRecord>();
    }
}
