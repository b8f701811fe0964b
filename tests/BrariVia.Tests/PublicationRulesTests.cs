using BrariVia;
using Xunit;

namespace BrariVia.Tests
{
    public class PublicationRulesTests
    {
        [Fact]
        public void EndpointSelectTakesOnlyALoopbackOverrideInDevelopment()
        {
            Assert.Equal("http://127.0.0.1:5123", PublicationEndpoint.Select("https://app.example.test/", "http://127.0.0.1:5123/", true));
            Assert.Equal("https://app.example.test", PublicationEndpoint.Select("https://app.example.test/", "http://127.0.0.1:5123/", false));
            Assert.Equal("https://app.example.test", PublicationEndpoint.Select("https://app.example.test/", "http://10.1.2.3/", true));
        }
    }
}
