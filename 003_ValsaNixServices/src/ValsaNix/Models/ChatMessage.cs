using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaNix.Models;

/// <summary>대화 패널에 표시되는 메시지 하나.</summary>
public partial class ChatMessage : ObservableObject
{
    public ChatRole Role { get; init; }

    /// <summary>
    /// The content is observable so streamed text refreshes the bubble as it grows.
    /// </summary>
    [ObservableProperty] private string _content = string.Empty;

    /// <summary>스트리밍 중인지 (말풍선에 커서 표시용).</summary>
    [ObservableProperty] private bool _isStreaming;

    /// <summary>추론(thinking) 중인지 (추론 말풍선에 "생각하는 중" 표시용).</summary>
    [ObservableProperty] private bool _isThinking;

    /// <summary>현재 진행 도구 상태 줄인지 (종료 시 최종 요약으로 갱신되는 전용 줄).</summary>
    public bool IsToolStatus { get; init; }
}
