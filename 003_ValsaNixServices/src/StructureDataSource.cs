namespace ValsaNix.Services;

/// <summary>문서 구조를 읽는 곳: 열린 한글(COM) 또는 저장된 HWPX 사본.</summary>
public enum StructureDataSource
{
    Com,
    Hwpx,
}
