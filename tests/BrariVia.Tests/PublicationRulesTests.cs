/*
 * Checks the publisher's pure selection rules with hand-built JSON and no server: which endpoint a
 * publish talks to, which accessible project a model identity resolves to, and which registration
 * row stands for a source of a given discipline.
 */
using BrariVia;
using Newtonsoft.Json.Linq;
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

        [Fact]
        public void ModelProjectIsTheSavedOrTheOnlyAccessibleRegistration()
        {
            var projects = JArray.Parse("[{\"id\":1},{\"id\":2}]");
            // Identity m is registered in projects 1, 2 and 9, but 9 is not in the accessible
            // list. Identity x has a single registration, in project 1.
            var registrations = JArray.Parse("[{\"identity\":\"m\",\"project\":1},{\"identity\":\"m\",\"project\":2},{\"identity\":\"m\",\"project\":9},{\"identity\":\"x\",\"project\":1}]");
            var saved = JObject.Parse("{\"server_origin\":\"http://127.0.0.1:5080\",\"username\":\"Ana\",\"project_id\":2}");
            // The saved project 2 applies because its origin differs only by a trailing slash and
            // its user only by letter case. For another user the saved choice is ignored, and m is
            // left without a project.
            Assert.Equal(2, ModelProjectSelection.Project(projects, registrations, "m", saved, "http://127.0.0.1:5080/", "ana"));
            Assert.Null(ModelProjectSelection.Project(projects, registrations, "m", saved, "http://127.0.0.1:5080/", "bo"));
            // With no saved choice, the one accessible registration of x gives project 1.
            Assert.Equal(1, ModelProjectSelection.Project(projects, registrations, "x", null, "http://127.0.0.1:5080", "ana"));
        }

        [Fact]
        public void RegisteredSourceRefusesDuplicatesAndAnotherDiscipline()
        {
            var one = JArray.Parse("[{\"identity\":\"m\",\"discipline\":\"mechanical\"}]");
            // A matching row of the same discipline is returned and an unknown identity gives
            // null. A match of another discipline, or two rows with the same identity, throws
            // instead of picking one.
            Assert.Equal("mechanical", (string)ModelProjectSelection.RegisteredSource(one, "m", "mechanical")["discipline"]);
            Assert.Null(ModelProjectSelection.RegisteredSource(one, "other", "mechanical"));
            Assert.Contains("registered as plumbing", Assert.Throws<InvalidOperationException>(() =>
                ModelProjectSelection.RegisteredSource(JArray.Parse("[{\"identity\":\"m\",\"discipline\":\"plumbing\"}]"), "m", "mechanical")).Message);
            Assert.Contains("More than one", Assert.Throws<InvalidOperationException>(() =>
                ModelProjectSelection.RegisteredSource(new JArray(one[0], one[0]), "m", "mechanical")).Message);
        }
    }
}
