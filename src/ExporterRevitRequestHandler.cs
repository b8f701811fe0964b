/*
 * Bridges async callers to Revit's external-event model. An ExporterRevitOperation wraps a work
 * delegate and an optional progress window. When Revit calls Execute, it runs the delegate and
 * completes its task with the result or the thrown exception. The request handler holds at most
 * one pending operation: Queue rejects a second one until Revit's call to Execute takes the first.
 */
using System;
using Autodesk.Revit.UI;

namespace BrariVia
{
    internal sealed class ExporterRevitOperation<T> : IExporterRevitOperation
    {
        private readonly Func<UIApplication, ExportProgressWindow, T> _work;
        private readonly ExportProgressWindow _progressWindow;
        private readonly System.Threading.Tasks.TaskCompletionSource<T> _completionSource;

        public ExporterRevitOperation(Func<UIApplication, ExportProgressWindow, T> work, ExportProgressWindow progressWindow)
        {
            // The progress window may be null, in which case the work receives null. Only the
            // delegate is required.
            _work = work ?? throw new ArgumentNullException(nameof(work));
            _progressWindow = progressWindow;
            _completionSource = new System.Threading.Tasks.TaskCompletionSource<T>();
        }

        public System.Threading.Tasks.Task<T> Task => _completionSource.Task;

        public void Execute(UIApplication app)
        {
            try
            {
                // Exceptions are caught here and surfaced through the task rather than propagating
                // into Revit's event loop. Awaiting callers then see the original exception.
                _completionSource.TrySetResult(_work(app, _progressWindow));
            }
            catch (Exception ex)
            {
                _completionSource.TrySetException(ex);
            }
        }
    }

    internal sealed class ExporterRevitRequestHandler : IExternalEventHandler
    {
        private readonly object _sync = new object();
        private IExporterRevitOperation _pendingOperation;

        public void Queue(IExporterRevitOperation operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            lock (_sync)
            {
                // A single pending slot means a second Queue before Revit runs the first throws
                // instead of replacing it, so no queued operation's task is left uncompleted.
                if (_pendingOperation != null)
                {
                    throw new InvalidOperationException("Another BrariVia Revit action is already pending.");
                }

                _pendingOperation = operation;
            }
        }

        public void Execute(UIApplication app)
        {
            IExporterRevitOperation operation = null;
            // The slot is emptied under the lock, but the work runs outside it, so a new operation
            // can be queued while the current one is executing.
            lock (_sync)
            {
                operation = _pendingOperation;
                _pendingOperation = null;
            }

            operation?.Execute(app);
        }

        public string GetName()
        {
            return "BrariVia Exporter Revit Request Handler";
        }
    }
}
