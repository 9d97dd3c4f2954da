/*
 * Wraps a task-returning delegate in a Xamarin.Forms Command; the returned task is discarded
 * rather than awaited.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GeoInstallerX.ViewModels
{
    public class AsyncCommand : Command
    {
        public AsyncCommand(Func<Task> execute)
            : base(() => execute())
        {
        }

        public AsyncCommand(Func<object, Task> execute)
            : base((obj) => execute(obj))
        {
        }
    }
}
