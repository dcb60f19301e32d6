using System.Text.Json.Nodes;
using ValsaNix.Services;
using Xunit;

namespace MelnotorHWP.Tests.Services;

/// <summary>
/// The panel assistant's handling of a model answer, as AssistantAgent.RunAsync does it: an answer
/// with tool calls goes on to run each call (ReadCall), the host's answer becomes the tool message
/// (ToolText), and an answer without calls ends the request. RunAsync itself needs the host's pipe
/// (McpHostIdentity.PipeName, a Windows identity) and the chat server, so it does not run here.
/// </summary>
public sealed class AssistantAgentTests
{
    [Fact]
    public void A_model_answer_with_tool_calls_is_read_into_the_calls_to_run()
    {
        var answer = new CellBoxReply((JsonObject)JsonNode.Parse("""
            {"role":"assistant","content":null,"tool_calls":[
              {"id":"c1","type":"function","function":{"name":"set_paragraph_text","arguments":"{\"list\":0,\"paragraph\":3,\"expectedText\":\"가\",\"text\":\"나\"}"}},
              {"id":"c2","type":"function","function":{"name":"get_text","arguments":""}},
              {"id":"c3","type":"function","function":{"name":"reveal","arguments":{"paragraph":2}}},
              {"id":"c4","type":"function","function":{"name":"get_text","arguments":"[1]"}},
              {"id":"c5","type":"function","function":{"name":"get_text","arguments":"{\"paragraph\":"}},
              {"id":"c6","type":"function","function":{"arguments":"{}"}}
            ]}
            """)!, "tool_calls", "m", "r", 0, 0);
        var calls = answer.ToolCalls!;

        var (id, name, args, error) = AssistantAgent.ReadCall(calls[0]);
        Assert.Null(error);
        Assert.Equal(("c1", "set_paragraph_text"), (id, name));
        Assert.Equal(3, (int)args!["paragraph"]!);
        Assert.True(AssistantAgent.IsEdit(name));

        var empty = AssistantAgent.ReadCall(calls[1]);
        Assert.Equal(("get_text", 0, false), (empty.Name, empty.Args!.Count, AssistantAgent.IsEdit(empty.Name)));

        // Arguments given as an object are taken as a copy the answer does not share.
        var given = AssistantAgent.ReadCall(calls[2]);
        Assert.Equal(2, (int)given.Args!["paragraph"]!);
        Assert.NotSame(calls[2]!["function"]!["arguments"], given.Args);

        // What cannot be run comes back as the call's error, which goes to the model as the tool's answer.
        Assert.Contains("JSON 객체", AssistantAgent.ReadCall(calls[3]).Error);
        Assert.StartsWith("도구 인자를 읽지 못했습니다", AssistantAgent.ReadCall(calls[4]).Error);
        var nameless = AssistantAgent.ReadCall(calls[5]);
        Assert.Equal(("c6", "?", "도구 이름이 없습니다."), (nameless.Id, nameless.Name, nameless.Error));
    }

    [Fact]
    public void Arguments_that_are_neither_text_nor_an_object_are_the_calls_error()
    {
        // Some models send the arguments as raw JSON; an array or a number is not an object.
        var call = JsonNode.Parse("""{"id":"c7","function":{"name":"get_text","arguments":[1]}}""");

        Assert.Contains("JSON 객체", AssistantAgent.ReadCall(call).Error);
    }

    [Fact]
    public void The_hosts_answer_becomes_the_tool_text_and_its_error_flag()
    {
        JsonObject Reply(string json) => (JsonObject)JsonNode.Parse(json)!;

        Assert.Equal(("문서를 찾지 못했습니다", true),
            AssistantAgent.ToolText(Reply("""{"jsonrpc":"2.0","id":3,"error":{"code":-32602,"message":"문서를 찾지 못했습니다"}}""")));
        Assert.Equal(("""{"code":-32603}""", true), AssistantAgent.ToolText(Reply("""{"id":3,"error":{"code":-32603}}""")));
        Assert.Equal(("첫째\n둘째", false), AssistantAgent.ToolText(Reply(
            """{"id":3,"result":{"content":[{"type":"text","text":"첫째"},{"type":"image","data":"AA=="},{"type":"text","text":"둘째"}]}}""")));
        Assert.Equal(("expectedText와 다릅니다", true), AssistantAgent.ToolText(Reply(
            """{"id":3,"result":{"content":[{"type":"text","text":"expectedText와 다릅니다"}],"isError":true}}""")));
        Assert.Equal(("", false), AssistantAgent.ToolText(Reply("""{"id":3}""")));
    }
}
