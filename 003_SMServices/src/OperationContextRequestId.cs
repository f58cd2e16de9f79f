/*
 * Keeps a process-wide map from each WCF OperationContext to the LoggedInUser accepted for it, so
 * later code running under that context can look the user up. All three methods take the same
 * lock. The authorization manager adds an entry during its access check and removes it when the
 * operation completes.
 */
using System.ServiceModel;
using System.Collections.Generic;
using SMLibrary.Classes;

namespace SMServices
{
    public static class OperationContextRequestId
    {
        public static object _syncLock = new object();
        public static Dictionary<OperationContext, LoggedInUser> _items = new Dictionary<OperationContext, LoggedInUser>();

        public static void RemoveAssociatedUser(OperationContext current)
        {
            lock (_syncLock)
            {
                if ((current != null) && (_items.ContainsKey(current)))
                {
                    _items.Remove(current);
                }
            }
        }

        public static LoggedInUser GetAssociatedUser()
        {
            lock (_syncLock)
            {
                var current = OperationContext.Current;
                if (current == null)
                {
                    return null;
                }

                if (_items.ContainsKey(current))
                {
                    return _items[current];
                }
            }
            return null;
        }

        public static void AssociateUser(LoggedInUser userInfo)
        {
            lock (_syncLock)
            {
                var current = OperationContext.Current;
                if (current == null)
                {
                    return;
                }


                // Assigning through the indexer replaces any user already stored for this context
                // instead of throwing. With no current context, nothing is stored.
                _items[current] = userInfo;
            }
        }
    }
}
