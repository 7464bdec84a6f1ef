/*
 * Runs a supplied operation on one data object, either inline or through delegate BeginInvoke on a
 * pool thread, and calls the success callback only if the operation leaves its ref cancel flag
 * false. Start sets the busy flag that makes a second Start throw until FinalizeOperation clears
 * it. FinalizeOperation then passes non-null data to the overridable ClearData hook. In async
 * mode, completion, the cancel check and finalizing all happen in AsyncCallbackMethod on the
 * worker thread.
 */
using System;
using System.Threading;
using System.Runtime.Remoting.Messaging;

using Belbeno.WinForms.Common;

namespace Belbeno.WinForms.Common.Async {

  public delegate void OperationAction<TData>(TData data, ref Boolean cancel) where TData : class;

  /// <summary>
  /// Запуск метода с одним аргументом и декларацией успеха
  /// </summary>
  public class Invoker1<TData> where TData : class {
    private Boolean _async;
    private readonly OperationAction<TData> _targetMethod;
    private Action<TData> _successCallback;
    private Boolean _inAction, _success;

    public Invoker1(Boolean async, OperationAction<TData> targetMethod, Action<TData> successCallback) {
      _async = async;
      _targetMethod = targetMethod;
      _successCallback = successCallback;
    }

    public Boolean InAction { get { return _inAction; } }

    public void Abort() {
    }

    public void Start(TData data) {
      if (_inAction)
        throw new GeneralException("Operation is active");
      _success = false;
      _inAction = true;
      try {
        var method = GetTargetMethod();
        Boolean cancel = false;
        if (!_async) {
          method.Invoke(data, ref cancel);
          if (!cancel) {
            _success = true;
            if(_successCallback != null)
              _successCallback(data);
          }
          FinalizeOperation(data);
        }
        else {
          // Data rides along as AsyncState so the callback can recover it; the callback reads the
          // operation's final cancel value through EndInvoke.
          method.BeginInvoke(data, ref cancel, AsyncCallbackMethod, data);
        }
      }
      catch {
        // Clears the busy flag after a synchronous failure or a failed BeginInvoke before
        // rethrowing, so later Start calls are not blocked.
        FinalizeOperation(data);
        throw;
      }
    }

    protected virtual void ClearData(TData data) {
    }

    private void FinalizeOperation(TData data) {
      _inAction = false;
      if (data != null)
        ClearData(data);
    }

    void AsyncCallbackMethod(IAsyncResult ar) {
      TData data = default(TData);
      try {

        var asyncResult = (AsyncResult)ar;
        data = (TData)ar.AsyncState;
        var method = (OperationAction<TData>)asyncResult.AsyncDelegate;
        Boolean cancel = false;
        method.EndInvoke(ref cancel, ar);
        if (!cancel) {
          _success = true;
          if (_successCallback != null)
            _successCallback(data);
        }
      }
      catch (ThreadAbortException) {
        // Cancels the worker thread's abort; execution then falls through to FinalizeOperation
        // below, so the busy flag still resets.
        Thread.ResetAbort();
      }
      catch (Exception) {
        FinalizeOperation(data);
        throw;
      }
      FinalizeOperation(data);
    }

    private OperationAction<TData> GetTargetMethod() {
      return _targetMethod;
    }

  }
}
