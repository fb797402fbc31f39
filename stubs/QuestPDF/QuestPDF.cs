// Stand-in for QuestPDF, which the package registry does not serve: only the namespaces that the program's usings name.
namespace QuestPDF.Fluent { internal static class NamespaceMarker { } }
namespace QuestPDF.Helpers { internal static class NamespaceMarker { } }
namespace QuestPDF.Infrastructure { internal static class NamespaceMarker { } }
namespace QuestPDF.Previewer { internal static class NamespaceMarker { } }
