namespace ValsaNix.Models;

/// <summary><see cref="ChatMessage"/>의 말한 쪽. 값을 정하는 코드는 아직 없다.</summary>
public enum ChatRole
{
}
