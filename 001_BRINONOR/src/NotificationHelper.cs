/*
 * Keeps, in one lazily created shared instance, a stored request answer per object and a callback
 * per object that closes a user notification. Objects are used as dictionary keys, so lookups rely
 * on their equality. GetAnswer falls back to Allow when nothing is stored, and HasAnswer tells
 * that default apart from a stored Allow.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using BRINONOR.I18N;
using CALSARIX.Devices.Services;
using CALSARIX.Security;
using Application = System.Windows.Application;
using Keys = System.Windows.Input.Key;

namespace BRINONOR
{
    internal class NotificationHelper
    {
        private static NotificationHelper instance;
        private readonly Dictionary<object, RequestAnswer> answers = new Dictionary<object, RequestAnswer>();
        private readonly Dictionary<object, CloseNotifyDelegate> notified = new Dictionary<object, CloseNotifyDelegate>();

        private NotificationHelper() { }

        internal static NotificationHelper Get()
        {
            if (instance == null)
                instance = new NotificationHelper();
            return instance;
        }

        internal void SetAnswer(object obj, RequestAnswer requestAnswer)
        {
            answers[obj] = requestAnswer;
        }

        internal RequestAnswer GetAnswer(object obj)
        {
            if (!answers.ContainsKey(obj))
                return RequestAnswer.Allow;
            return answers[obj];
        }

        internal void RemoveAnswer(object obj)
        {
            answers.Remove(obj);
        }

        internal bool HasAnswer(object obj)
        {
            return answers.ContainsKey(obj);
        }

        internal void SetUserNotified(object obj, CloseNotifyDelegate closeNotifyDelegate)
        {
            notified[obj] = closeNotifyDelegate;
        }

        internal bool IsUserNotified(object obj)
        {
            return notified.ContainsKey(obj);
        }

        internal void CloseUserNotify(object obj)
        {
            // Objects never passed to SetUserNotified, or already closed, are ignored.
            if (!notified.ContainsKey(obj))
                return;
            // The callback runs before removal, so if it throws, the entry stays and a later call
            // runs it again.
            notified[obj]();
            notified.Remove(obj);
        }
    }
}
