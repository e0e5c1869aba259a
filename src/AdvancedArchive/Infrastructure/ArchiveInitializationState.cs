/*
 * Initialization progress; its default value, 0, is NotStarted.
 */
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS0168,CS0219,CS8625,CA1416

namespace talrorix.AdvancedArchive.Infrastructure
{
    public enum ArchiveInitializationState
    {
        NotStarted = 0,
        Ready = 1,
        Failed = 2
    }
}
