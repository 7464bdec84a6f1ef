/*
 * Logs each document change and each transaction end through Utils.ConsoleWriteLine; everything
 * else is left to GoUndoManager.
 */
using Northwoods.Go;

namespace AppNs.Ui.Canvas {
  public class MyUndoManager : GoUndoManager {
    public MyUndoManager() : base() { }

    public override void Clear() {
      base.Clear();
    }

    public override void DocumentChanged(object sender, GoChangedEventArgs e) {
      Utils.ConsoleWriteLine("MyUndoManager.DocumentChanged e=" + e?.ToString(), true, Source.Project);
      base.DocumentChanged(sender, e);
    }

    public override bool EndTransaction(bool commit, string tname, string pname) {
      // Logs the commit flag and both name arguments before the base class finishes the
      // transaction.
      Utils.ConsoleWriteLine($"MyUndoManager.EndTransaction commit={commit} {tname} | {pname}", true, Source.System);
      return base.EndTransaction(commit, tname, pname);
    }

    public override void Undo() {
      base.Undo();
    }

    public override void Redo() {
      base.Redo();
    }
  }
}
