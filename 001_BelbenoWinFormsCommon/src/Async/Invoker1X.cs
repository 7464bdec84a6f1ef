/*
 * Always runs the target action asynchronously through delegate BeginInvoke, with a busy flag that
 * makes an overlapping Start throw. The completion callback runs on the worker thread. It ends the
 * call, then calls the success callback whenever the action returned without throwing, since there
 * is no cancel flag. It clears the flag in every case.
 */
using System;
using System.Threading;
using System.Runtime.Remoting.Messaging;

using Belbeno.WinForms.Common;

namespace Belbeno.WinForms.Common.Async {

  /// <summary>
  /// Запуск метода с одним аргументом
  /// </summary>
  public class Invoker1X<TData> {
    private readonly Action<TData> _targetMethod;
    private readonly Action<TData> _successCallback;
    private Boolean _inAction;

    public Invoker1X(Action<TData> targetMethod, Action<TData> successCallback) {
      _targetMethod = targetMethod;
      _successCallback = successCallback;
    }

    public Boolean InAction { get { return _inAction; } }

    public void Start(TData data) {
      if (_inAction)
        throw new GeneralException("Operation is active");
      _inAction = true;
      try {
        GetTargetMethod().BeginInvoke(data, AsyncCallbackMethod, data);
      }
      catch {
        FinalizeOperation(data);
        throw;
      }
    }

    private void FinalizeOperation(TData data) {
      _inAction = false;
    }

    void AsyncCallbackMethod(IAsyncResult ar) {
      TData data = default(TData);
      try {
        var asyncResult = (AsyncResult)ar;
        // TData is unconstrained, so casting a null state to a value type would throw;
        // default(TData) is used instead.
        data = ar.AsyncState == null ? default(TData) : (TData)ar.AsyncState;
        var method = (Action<TData>)asyncResult.AsyncDelegate;
        method.EndInvoke(ar);
        if (_successCallback != null)
          _successCallback(data);
      }
      catch (ThreadAbortException) {
        Thread.ResetAbort();
      }
      catch (Exception) {
        FinalizeOperation(data);
        throw;
      }
      FinalizeOperation(data);
    }

    private Action<TData> GetTargetMethod() {
      return _targetMethod;
    }

  }
}
