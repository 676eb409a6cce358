namespace MiviVel.Tests;

public class AgentServiceTests
{
    [Theory]
    [InlineData("```json\n{\"reply\":\"Tamam\",\"command\":\"lock\"}\n```", "Tamam", "lock")]
    [InlineData("Sadece düz metin", "Sadece düz metin", "")]
    [InlineData("[\"reply\"]", "Model bir açıklama döndürmedi.", "")]
    [InlineData("{\"reply\":\"a\\u0007b\\nc\",\"command\":\"\"}", "ab\nc", "")]
    [InlineData("{\"reply\":\"  \",\"command\":\"ping\"}", "Model bir açıklama döndürmedi.", "ping")]
    public void ParseReplyReadsTheModelsJsonOrKeepsItsText(string raw, string reply, string command)
    {
        Assert.Equal((reply, command), AgentService.ParseReply(raw));
    }
}
