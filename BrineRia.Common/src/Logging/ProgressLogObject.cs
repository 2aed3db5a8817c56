namespace BrineRia.Common.Logging
{
    /// <summary>
    /// A log message that carries the progress (0-100) of a long running operation.
    /// </summary>
    public sealed class ProgressLogObject
    {
        private readonly int m_progress;

        private readonly string m_message;

        public ProgressLogObject(int progress, string message)
        {
            this.m_progress = progress;
            this.m_message = message;
        }

        public int Progress
        {
            get { return this.m_progress; }
        }

        public override string ToString()
        {
            // Pads the progress to three characters, e.g. 5 and "copying" give "[  5%] copying".
            return string.Format("[{0,3}%] {1}", this.m_progress, this.m_message);
        }
    }
}
