using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaNix.ViewModels;

/// <summary>도우미 대화의 한 말풍선: 말한 쪽("user"·"assistant"·"notice"), 제목, 본문, 진행 줄, 덧붙임, 단추.</summary>
public partial class ChatItem : ObservableObject
{
    public ChatItem(string role, string text, string? title)
    {
        Role = role;
        _text = text;
        Title = title;
    }

    public string Role { get; }
    public string? Title { get; }

    /// <summary>답이 오는 동안 바뀌므로 화면이 지켜본다.</summary>
    [ObservableProperty] private string _text;

    /// <summary>도구 단계 요약 같은 작은 글. 비어 있으면 보이지 않는다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    private string _detail = "";

    /// <summary>말풍선 끝의 덧붙임.</summary>
    public string More { get; init; } = "";

    public ObservableCollection<ChatAction> Actions { get; } = [];

    public bool IsUser => Role == "user";
    public bool IsAssistant => Role == "assistant";
    public bool IsNotice => Role == "notice";
    public bool HasTitle => !string.IsNullOrEmpty(Title);
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>복사할 때의 글: 제목, 본문, 진행 줄.</summary>
    public string CopyText => string.Join("\n", new[] { Title, Text, Detail }.Where(s => !string.IsNullOrEmpty(s)));
}

/// <summary>말풍선의 단추: 글자, 누르면 할 일, 권하는 단추인지(Default), 누른 뒤에도 남는지(Keep).</summary>
public sealed record ChatAction(string Label, Func<Task> Run, bool Default, bool Keep);

/// <summary>도우미가 부른 도구 한 번: 이름, 인자, 돌아온 글, 문서를 고치는 도구인지, 오류였는지.</summary>
public sealed record AgentStep(string Tool, JsonNode? Args, string? Result, bool Edit, bool Error);
