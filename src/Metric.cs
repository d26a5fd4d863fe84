namespace IStateBar {
    // Derived views over the raw sample.
    internal class Metric {
        public string Id, Name, Title;
        public bool Available;
        public double Percent;     // 0-100
        public string Value;       // short readout
        public string Corner, Headline, Detail;
        public bool HasSub;        // two stacked meters under one header (VRAM)
        public string RowLabel, SubLabel, SubValue, SubHeadline;
        public double SubPercent;
        public bool SubAvailable;
        public string Unit = "";
        /// <summary>
        /// The painter compares with &gt;= and checks Bad first. Unit must stay non-null because
        /// the painter reads Unit.Length.
        /// </summary>
        public double Warn = 70, Bad = 90;
    }
}
