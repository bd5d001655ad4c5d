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
            JobName = jobName;
            Category = category;
            SiteName = siteName;
            Object = obj;
            MethodName = methodName;
            Parameters = parameters ?? new object[0];
        }

        public string JobName { get; }
        public string Category { get; }
        public string SiteName { get; }
        public object Object { get; }
        public string MethodName { get; }
        public object[] Parameters { get; }
        public User ContextUser { get; set; }
    }

    public enum JobState
    {
        Initializing,
        Running,
        Finished
    }

    public class JobStatus
    {
        public JobState State { get; internal set; }
        public bool Failed { get; internal set; }
        public List<string> Messages { get; } = new List<string>();
    }

    public class Job
    {
        internal Job(JobOptions options)
        {
            Options = options;
        }

        public JobOptions Options { get; }
        public string Name => Options.JobName;
        public string Category => Options.Category;
        public JobStatus Status { get; } = new JobStatus();
        public bool IsDone => Status.State == JobState.Finished;
    }

    public static class JobManager
    {
        public static Job Start(JobOptions options)
        {
            var job = new Job(options);
            job.Status.State = JobState.Running;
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
                job.Status.Failed = true;
                job.Status.Messages.Add((ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
            }
            job.Status.State = JobState.Finished;
            return job;
        }
    }
}
