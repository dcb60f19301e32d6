namespace ValsaNix.Services;

public static partial class OutlineGrader
{
}
