// One test at a time in this test process: the setup's and the add-in's tests share Mono's WinForms (one X
// connection, one UI thread), the add-in's singletons and the thread pool, and Mono 6.8 has crashed with tests
// loading assemblies and starting processes on several threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
