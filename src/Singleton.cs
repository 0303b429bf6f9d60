namespace CrimpControlSoftware
{
    /// <summary>
    /// Holds what the windows share, such as the progress dialog that the callers create on first use.
    /// </summary>
    public sealed class Singleton
    {
        private static readonly Singleton instance = new Singleton();

        public ProgressForm dlgProgress;

        private Singleton()
        {
        }

        public static Singleton Instance
        {
            get { return instance; }
        }
    }
}
