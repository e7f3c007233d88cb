// Records need this type, which net48 lacks.
namespace System.Runtime.CompilerServices{internal static class IsExternalInit{}}
