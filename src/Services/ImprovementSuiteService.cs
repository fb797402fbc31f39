namespace DersProgrami.Services
{
    public sealed class ImprovementSuiteService
    {
        public static ImprovementSuiteService Instance { get; } = new();

        private ImprovementSuiteService()
        {
        }

        public string GetRoleDisplayName() => throw new NotImplementedException();
        public List<string> ListDraftRevisions(string key) => throw new NotImplementedException();
        public bool PublishLatestDraft(string key, string dataFileName, out string restored) => throw new NotImplementedException();
        public void PushUndo(string key, string payload) { }
        public bool TryUndo(string key, out string payload, out string reason) => throw new NotImplementedException();
        public bool ValidateBackupFile(string path, out string message) => throw new NotImplementedException();
        public List<string> ReadAuditLines(int count) => throw new NotImplementedException();
        public List<string> RunCoreHealthChecks() => throw new NotImplementedException();
        public string CreateStandardReportBundle(string name, string source, IEnumerable<string> lines) => throw new NotImplementedException();
        public List<string> ReadPerformanceMetrics(int count) => throw new NotImplementedException();
        public string BuildPerformanceSummary() => throw new NotImplementedException();
        public string BuildOperationalDashboard() => throw new NotImplementedException();
        public List<string> BuildAccessibilityChecklist() => throw new NotImplementedException();
    }
}
