// Stand-in for TaskEx, the helper class of the async targeting pack for old .NET frameworks,
// which no registry here serves. It hands on to the Task methods that replaced it.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task<Task> WhenAny(params Task[] tasks)
        {
            return Task.WhenAny(tasks);
        }

        public static Task Delay(TimeSpan delay)
        {
            return Task.Delay(delay);
        }
    }
}
