/*
 * Lets code on other threads run a function of the UI application and this document inside Revit's
 * API context. Invoke queues the function with its own TaskCompletionSource under a lock and
 * raises the external event. Execute is called by Revit; it drains the queue, runs each function
 * against the same document, and completes each task with the function's result or its exception.
 * Event must be assigned before the first Invoke, because Invoke calls Raise on it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Runs the windows' Revit work inside Revit's API context: each request is queued, the external event raised,
    /// and the task completes with the request's result (or its exception) when Revit calls Execute.
    /// </summary>
    public sealed class PlumbingExternalEvent : IExternalEventHandler
    {
        private readonly object _sync = new object();
        private readonly Document _document;
        /// <summary>
        /// Requests wait here in arrival order. Every access holds _sync because Invoke and Execute
        /// can run on different threads.
        /// </summary>
        private readonly Queue<(Func<UIApplication, Document, JObject> Action, TaskCompletionSource<JObject> Completion)> _pending =
            new Queue<(Func<UIApplication, Document, JObject>, TaskCompletionSource<JObject>)>();

        public PlumbingExternalEvent(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public ExternalEvent Event { get; set; }

        public Task<JObject> Invoke(Func<UIApplication, Document, JObject> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // RunContinuationsAsynchronously stops code awaiting the task from continuing inline
            // inside Execute while the queue is still being drained.
            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                _pending.Enqueue((action, completion));
            }

            // Several Invoke calls before Revit responds may raise the event more than once. The
            // first Execute drains all of them, and later calls find the queue empty and return.
            Event.Raise();
            return completion.Task;
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                (Func<UIApplication, Document, JObject> Action, TaskCompletionSource<JObject> Completion) request;
                // The lock covers only the dequeue, so requests queued while an action runs are
                // picked up by this same loop.
                lock (_sync)
                {
                    if (_pending.Count == 0)
                    {
                        return;
                    }
                    request = _pending.Dequeue();
                }

                // An action that throws faults only its own task, and the loop goes on to the next
                // request.
                try
                {
                    request.Completion.TrySetResult(request.Action(app, _document));
                }
                catch (Exception ex)
                {
                    request.Completion.TrySetException(ex);
                }
            }
        }

        public string GetName()
        {
            return "BrariVia Revit Request Handler";
        }
    }
}
