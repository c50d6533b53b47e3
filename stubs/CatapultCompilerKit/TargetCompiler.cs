// Stand-in for the host's compiler framework base: the public calls a host makes, the log, progress and abort.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit {
   public enum LogKind { Line, Warning, Error }

   public abstract class TargetCompiler {
      static readonly Dictionary<XmlNode, IBox> smProxyInserts = new Dictionary<XmlNode, IBox>();

      /// <summary>Every line, warning and error of the compile, in order.</summary>
      public List<KeyValuePair<LogKind, LogEntry>> Log { get; } = new List<KeyValuePair<LogKind, LogEntry>>();

      /// <summary>Raised for each log line as it is written.</summary>
      public event Action<LogKind, LogEntry> Logged;

      /// <summary>Raised as progress moves: (value, maximum) of the current step.</summary>
      public event Action<int, int> Progress;

      public ExecContext ExecContext { get; } = new ExecContext();

      /// <summary>Asks a running compile to stop at its next check.</summary>
      public void Abort() {
         ExecContext.Abort();
      }

      /// <summary>The node that a proxy's generated content was inserted as.</summary>
      protected static void TrackProxyInsert(IBox box, XmlNode node) {
         lock (smProxyInserts)
            smProxyInserts[node] = box;
      }

      protected void Write(LogKind kind, LogEntry entry) {
         Log.Add(new KeyValuePair<LogKind, LogEntry>(kind, entry));
         Logged?.Invoke(kind, entry);
      }

      protected void LogLine(string message, params object[] args) {
         var text = args.Length > 0 ? string.Format(message, args) : message;
         Write(LogKind.Line, new LogEntry { Message = new string(' ', ExecContext.LogIndent) + text });
      }

      protected void LogWarning(LogEntry entry) => Write(LogKind.Warning, entry);
      protected void LogWarning(string message, int errorID) => LogWarning(new LogEntry { Message = message, ErrorID = errorID });
      protected void LogError(LogEntry entry) => Write(LogKind.Error, entry);

      int mProgress, mProgress2, mProgress2Max;

      protected void IncProgress(int amount) {
         mProgress += amount;
      }

      protected void IncProgress2(int amount) {
         mProgress2 += amount;
         Progress?.Invoke(mProgress2, mProgress2Max);
      }

      protected void SetProgress2(int value, int max) {
         mProgress2 = value;
         mProgress2Max = max;
         Progress?.Invoke(value, max);
      }

      protected void ThrowOnAborted() {
         ExecContext.ThrowOnAborted();
      }

      /// <summary>Compiles the target; false when the build failed (its error is in the log).</summary>
      public abstract Task<bool> CompileAsync();
   }
}
