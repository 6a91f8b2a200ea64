// Records need this marker type, which Mono 6.8's mscorlib lacks.
namespace System.Runtime.CompilerServices;

internal static class IsExternalInit { }
