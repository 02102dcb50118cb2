namespace PrintNameTag.LOG
{
    /// <summary>The program's log: each call adds a line to log.txt beside the program.</summary>
    public static class Log
    {
        #region 方法
        public static void Error(string message) { Write("ERROR " + message); }

        public static void Info(string message) { Write("INFO " + message); }

        private static void Write(string line)
        {
            File.AppendAllText(AppContext.BaseDirectory + "log.txt", DateTime.Now + " " + line + Environment.NewLine);
        }
        #endregion
    }
}
