// The tests reach the job engine's internal classes (JobFactory, Job.execute, the jobs).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PatchManagement.Tests")]
