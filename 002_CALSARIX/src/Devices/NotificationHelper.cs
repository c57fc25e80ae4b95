/*
 * Tracks a request answer and a notification-closing callback for each object key. Answers read as
 * Wait until set. CloseUserNotify runs the stored callback and then drops it, so IsUserNotified
 * returns false afterward.
 */
namespace CALSARIX.Devices
{
    using System.Collections.Generic;
    using CALSARIX.Security;

    public class NotificationHelper
    {
        private Dictionary<object, RequestAnswer> answers = new Dictionary<object, RequestAnswer>();

        private Dictionary<object, CloseNotifyDelegate> notified = new Dictionary<object, CloseNotifyDelegate>();


        public NotificationHelper()
        {
        }

        public void SetAnswer(object obj, RequestAnswer requestAnswer)
        {
            answers[obj] = requestAnswer;
        }

        public RequestAnswer GetAnswer(object obj)
        {
            if (!answers.ContainsKey(obj))
            {
                // Objects with no stored answer report Wait instead of throwing.
                return RequestAnswer.Wait;
            }
            return answers[obj];
        }

        public void SetUserNotified(object obj, CloseNotifyDelegate closeNotifyDelegate)
        {
            notified[obj] = closeNotifyDelegate;
        }

        public bool IsUserNotified(object obj)
        {
            return notified.ContainsKey(obj);
        }

        public void CloseUserNotify(object obj)
        {
            if (!notified.ContainsKey(obj))
            {
                return;
            }
            // The callback runs before removal, so if it throws, the entry stays registered.
            notified[obj]();
            notified.Remove(obj);
        }
    }

}
