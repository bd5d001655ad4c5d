// Stand-in for Sitecore's background jobs (Sitecore.Jobs): a job runs its method at once, in the
// starting request (so it sees the same context and data), and keeps its outcome in its status.
using System;
using System.Collections.Generic;
using System.Reflection;
using Sitecore.Security.Accounts;

namespace Sitecore.Jobs
{
    public class JobOptions
    {
        public JobOptions(string jobName, string category, string siteName, object obj, string methodName, params object[] parameters)
        {
            Object = obj;
            MethodName = methodName;
            Parameters = parameters ?? new object[0];
        }

        public object Object { get; }
        public string MethodName { get; }
        public object[] Parameters { get; }
        public User ContextUser { get; set; }
    }

    public class JobStatus
    {
        public List<string> Messages { get; } = new List<string>();
    }

    public class Job
    {
        public JobStatus Status { get; } = new JobStatus();
    }

    public static class JobManager
    {
        public static Job Start(JobOptions options)
        {
            // Sitecore queues a job for a background thread and returns it before it runs. Here
            // Start returns only after the method ends.
            var job = new Job();
            try
            {
                var method = options.Object.GetType().GetMethod(options.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (method == null)
                {
                    throw new MissingMethodException(options.Object.GetType().FullName, options.MethodName);
                }
                method.Invoke(options.Object, options.Parameters);
            }
            catch (Exception ex)
            {
                job.Status.Messages.Add((ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
            }
            return job;
        }
    }
}
