/*
 * Keeps a per-request list of messages in HttpContext.Current.Items, under a key read from the
 * application settings. QueueMessage appends to that list, creating it on first use, and
 * GetPageQueueMessage returns the same list. Messages therefore come out in the order they were
 * queued and last only for the current request.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Web;
namespace Bamboo.WebLibrary {
    public class PageQueueMessage {
        private string _message;
        private QueueMessageType _msgType;
        private static string _pageQueueMessageKey;
        private bool _responseEnd;

        public PageQueueMessage() {
        }

        public PageQueueMessage(QueueMessageType msgType, string message, bool responseEnd) {
            this._msgType = msgType;
            this._message = message;
            this._responseEnd = responseEnd;
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing has been queued in this request.
        /// </summary>
        public static IList<PageQueueMessage> GetPageQueueMessage() {
            object queue = HttpContext.Current.Items[PageQueueMessageKey];
            if (queue == null) {
                return null;
            }
            // Whatever is stored under the key must be a List of PageQueueMessage, or the cast
            // throws.
            return (List<PageQueueMessage>)queue;
        }

        public static void QueueMessage(PageQueueMessage queueMessage) {
            List<PageQueueMessage> list;
            object queue = HttpContext.Current.Items[PageQueueMessageKey];
            if (queue == null) {
                list = new List<PageQueueMessage>();
            }
            else {
                list = (List<PageQueueMessage>)queue;
            }
            list.Add(queueMessage);
            // Storing the list back matters only for a newly created list; an existing one was
            // already changed in place.
            HttpContext.Current.Items[PageQueueMessageKey] = list;
        }

        public string Message {
            get {
                return this._message;
            }
            set {
                this._message = value;
            }
        }

        public QueueMessageType MsgType {
            get {
                return this._msgType;
            }
            set {
                this._msgType = value;
            }
        }

        private static string PageQueueMessageKey {
            get {
                // The key is cached in a static field shared by every request, but an empty or
                // missing setting is looked up again on each access.
                if (string.IsNullOrEmpty(_pageQueueMessageKey)) {
                    _pageQueueMessageKey = ConfigurationManager.AppSettings["PageQueueMessageKey"];
                }
                return _pageQueueMessageKey;
            }
        }

        public bool ResponseEnd {
            get {
                return this._responseEnd;
            }
            set {
                this._responseEnd = value;
            }
        }
    }
}
