/*
 * Registers or deletes a Task Scheduler task that runs sc.exe start for one service when the
 * system boots. The constructor only stores the task name, service name and working directory.
 * AddTask and RemoveTask each open their own TaskService connection and act on the root folder by
 * that task name.
 */
using Microsoft.Win32.TaskScheduler;

namespace VetUtil
{
    /// <summary>
    /// Aufgabe der Windows-Aufgabenplanung, die einen Dienst beim Systemstart startet
    /// </summary>
    public class ServiceScheduler
    {
        private readonly string taskName;
        private readonly string serviceName;
        private readonly string appDir;

        public ServiceScheduler(string taskName, string serviceName, string appDir)
        {
            this.taskName = taskName;
            this.serviceName = serviceName;
            this.appDir = appDir;
        }

        public void AddTask()
        {
            using (var taskService = new TaskService())
            {
                var definition = taskService.NewTask();
                definition.RegistrationInfo.Description = "Startet den Dienst " + serviceName + " beim Systemstart";
                definition.Principal.RunLevel = TaskRunLevel.Highest;
                definition.Triggers.Add(new BootTrigger());
                // The quotes keep a service name containing spaces as one argument to sc.exe.
                definition.Actions.Add(new ExecAction("sc.exe", "start \"" + serviceName + "\"", appDir));

                // CreateOrUpdate replaces an existing task of the same name instead of failing,
                // and the task runs as SYSTEM without a password.
                taskService.RootFolder.RegisterTaskDefinition(taskName, definition, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
            }
        }

        public void RemoveTask()
        {
            using (var taskService = new TaskService())
            {
                // With false, a task that does not exist is ignored rather than raising an
                // exception.
                taskService.RootFolder.DeleteTask(taskName, false);
            }
        }
    }
}
