// Stand-in for System.Windows.Threading.Dispatcher of Windows Phone 8: the phone's UI thread.
// BeginInvoke queues the action; one thread of the dispatcher's own runs the actions in order.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();

        public Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "UI";
            thread.Start();
        }

        public void BeginInvoke(Action a)
        {
            m_Queue.Add(a);
        }

        private void Run()
        {
            foreach (Action action in m_Queue.GetConsumingEnumerable())
            {
                // An action that throws would end the app on the phone; here it is reported and
                // the next action still runs.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Dispatcher: " + e);
                }
            }
        }
    }
}
