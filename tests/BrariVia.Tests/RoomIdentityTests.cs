/*
 * Checks how AssociatedRoomIdentity.Resolve merges associated parameter values with a native
 * room's name, number and department, and which source it reports.
 */
using Xunit;

namespace BrariVia.Tests
{
    public class RoomIdentityTests
    {
        [Fact]
        public void AssociatedParametersWinAndDepartmentOnlyFollowsAMatchingRoom()
        {
            var matching = AssociatedRoomIdentity.Resolve("Exam", "101", " exam ", "101", "Clinic");
            Assert.Equal(("Exam", "101", "Clinic", "associated_parameters"), (matching.Name, matching.Number, matching.Department, matching.Source));

            // A differing native name drops the native number and department, and a null number
            // comes back empty.
            var other = AssociatedRoomIdentity.Resolve("Office", null, "Exam", "101", "Clinic");
            Assert.Equal(("Office", "", "", "associated_parameters"), (other.Name, other.Number, other.Department, other.Source));

            // A blank associated name falls back to the native room.
            var native = AssociatedRoomIdentity.Resolve(" ", null, "Exam", "101", "Clinic");
            Assert.Equal(("Exam", "101", "Clinic", "native_room"), (native.Name, native.Number, native.Department, native.Source));

            Assert.Equal("none", AssociatedRoomIdentity.Resolve(null, null, null, null, null).Source);
        }
    }
}
