// The programs under test share machine-wide state under Mono (ProgramData is /usr/share, the
// machine certificate store, build/Watchman's log), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
