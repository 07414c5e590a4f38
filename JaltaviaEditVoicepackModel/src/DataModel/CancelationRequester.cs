using System;

namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// Asks <see cref="DataStorage.CreateDataStorages"/> to stop loading, from any thread.
    /// </summary>
    public class CancelationRequester
    {
        private volatile bool isCancelationRequested;

        public void RequestCancelation()
        {
            isCancelationRequested = true;
        }

        internal void ThrowIfCancelationRequested()
        {
            if (isCancelationRequested)
            {
                throw new OperationCanceledException();
            }
        }
    }
}
