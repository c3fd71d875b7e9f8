/*
 * Tests ProjectManager's add, lookup, listing, filtering, update and delete. Each test uses a
 * fresh account key, so projects from other tests never appear. The helper Add stores a project
 * with a status, a country and an author and asserts that the add succeeded. AddProject writes the
 * key it generates back into the entity it is given, and the tests use that key afterwards.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class ProjectManagerTests
    {
        static ProjectEntity Add(ProjectManager.ProjectManager pm, string account, string name, string status = "Open", string country = "")
        {
            var p = new ProjectEntity { ProjectName = name, Status = status, Country = country, Created = DateTime.UtcNow, CreatedBy = "ann" };
            // The entity's RowKey is read afterwards, so it must hold the generated key.
            Assert.True(pm.AddProject(account, p));
            return p;
        }

        [Fact]
        public void AddedProjectIsReadBackByKeyAndByName()
        {
            var pm = new ProjectManager.ProjectManager();
            string account = Guid.NewGuid().ToString("N");
            var p = new ProjectEntity { RowKey = "mine", ProjectName = "Bridge", Status = "Open" };
            Assert.True(pm.AddProject(account, p));
            Assert.NotEqual("mine", p.RowKey); // the key is always generated

            Assert.Equal("Bridge", pm.GetProjectDetails(account, p.RowKey).ProjectName);
            Assert.Null(pm.GetProjectDetails(account, Guid.NewGuid().ToString()));
            Assert.Null(pm.GetProjectDetails(Guid.NewGuid().ToString("N"), p.RowKey)); // other account

            // The lookup by name ignores case, and an empty name gives null.
            Assert.Equal(p.RowKey, pm.GetProjectDetailsByProjectName(account, "bRIDGE").RowKey);
            Assert.Null(pm.GetProjectDetailsByProjectName(account, ""));
            // Names separated by ';' give one result for each name, in order, with null where no
            // project matches.
            var byNames = pm.GetProjectDetailsByProjectNameS(account, "none;BRIDGE");
            Assert.Null(byNames[0]);
            Assert.Equal(p.RowKey, byNames[1].RowKey);
            // An empty list gives an empty result rather than a single null entry.
            Assert.Empty(pm.GetProjectDetailsByProjectNameS(account, ""));
        }

        [Fact]
        public void ProjectsAreListedByNameWithinTheAccount()
        {
            var pm = new ProjectManager.ProjectManager();
            string account = Guid.NewGuid().ToString("N");
            Add(pm, account, "Canal");
            Add(pm, account, "Airport");
            // This project belongs to another account, so the listing below must not contain it.
            Add(pm, Guid.NewGuid().ToString("N"), "Bypass");
            // The list is sorted by name ascending, although Canal was added first.
            Assert.Equal(new[] { "Airport", "Canal" }, pm.GetProjectAll(account).Select(p => p.ProjectName));
        }

        [Fact]
        public void FilteredProjectsMatchColumnsKeywordAndSort()
        {
            var pm = new ProjectManager.ProjectManager();
            string account = Guid.NewGuid().ToString("N");
            Add(pm, account, "Road North", "Open", "KE");
            Add(pm, account, "Road South", "Closed", "KE");
            Add(pm, account, "Rail East", "Open", "KE");
            Add(pm, account, "Road West", "Open", "UG");

            // values of one column are ORed, columns ANDed; a segment with a bad column name is dropped
            var names = pm.GetFilteredProjects(account, "road", "Status:Open,Closed;Country:KE;1bad:x", "ProjectName", "desc").Select(p => p.ProjectName);
            // The keyword road, with Status Open or Closed and Country KE, leaves Road North and
            // Road South. Road West is in UG and Rail East lacks the keyword, and desc puts South
            // first.
            Assert.Equal(new[] { "Road South", "Road North" }, names);
            // An empty direction sorts ascending, and with no keyword all three Open projects come
            // back.
            Assert.Equal(new[] { "Rail East", "Road North", "Road West" },
                pm.GetFilteredProjects(account, "", "Status:Open", "ProjectName", "").Select(p => p.ProjectName));
        }

        [Fact]
        public void UpdateMergesTheFormIntoTheStoredProject()
        {
            var pm = new ProjectManager.ProjectManager();
            string account = Guid.NewGuid().ToString("N");
            var p = Add(pm, account, "Dam");
            // The stored Created is kept to compare against after an update whose form leaves
            // Created unset.
            DateTime created = pm.GetProjectDetails(account, p.RowKey).Created.Value;

            pm.UpdateProject(account, p.RowKey, new ProjectEntity { ProjectName = "Dam II", Status = "Closed" });
            var stored = pm.GetProjectDetails(account, p.RowKey);
            Assert.Equal("Dam II", stored.ProjectName);
            Assert.Equal("Closed", stored.Status);
            Assert.Equal(created, stored.Created); // unset dates leave the stored ones
            // The update stamps Modified even though the form did not set it.
            Assert.NotNull(stored.Modified);
        }

        [Fact]
        public void DeleteRemovesTheProjectAndReportsAMissingOne()
        {
            var pm = new ProjectManager.ProjectManager();
            string account = Guid.NewGuid().ToString("N");
            var p = Add(pm, account, "Port");
            Assert.True(pm.DeleteProject(account, p.RowKey));
            Assert.Null(pm.GetProjectDetails(account, p.RowKey));
            // The second delete finds no row and returns false.
            Assert.False(pm.DeleteProject(account, p.RowKey));
        }
    }
}
