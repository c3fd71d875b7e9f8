/*
 * Checks that eContracts365ErrorLog.LogError writes one row per call under the tenant given, and
 * that GetErrorLogs and GetFilterErrorLogs read those rows back. Priority, module and log type go
 * in as enum names and are stored as number codes.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class ErrorLogTests
    {
        [Fact]
        public void LogErrorWritesARowThatIsReadBack()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var log = new eContracts365ErrorLog();
            // After the location and tenant come priority, module and log type as names, then two
            // extra detail strings.
            log.LogError(new InvalidOperationException("boom"), "Tests : LogError", tenant, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), "a", "b");

            var row = log.GetErrorLogs(tenant).Single();
            Assert.Equal("boom", row.ErrorMessage);
            Assert.Equal("Tests : LogError", row.Location);
            // Error priority is stored as "1002", the Contracts module as "101" and the
            // Application log type as "201".
            Assert.Equal("1002", row.ErrorPriority);
            Assert.Equal("101", row.ErrorCode);
            Assert.Equal("201", row.LogType);
            // The extra strings are joined with ';' into Description.
            Assert.Equal("a;b", row.Description);
            Assert.False(row.Status);
        }

        [Fact]
        public void AnErrorThatCannotBeStoredEndsTheChain()
        {
            // No tenant: every write of the chain fails; the call returns instead of going round.
            new eContracts365ErrorLog().LogError(new Exception("lost"), "Tests", null, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString());
        }

        [Fact]
        public void UnknownNamesAreStoredEmptyAndFiltersMatchNumbers()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var log = new eContracts365ErrorLog();
            // Priority and module are names that no enum member has.
            log.LogError(new Exception("one"), "Tests", tenant, "NoSuchPriority", "NoSuchModule", LogType.System.ToString());
            log.LogError(new Exception("two"), "Tests", tenant, LogPriority.Critical.ToString(), "Utility", LogType.Application.ToString());

            var first = log.GetErrorLogs(tenant).Single(r => r.ErrorMessage == "one");
            // Unknown names are stored as empty strings, and the call does not fail.
            Assert.Equal("", first.ErrorPriority);
            Assert.Equal("", first.ErrorCode);
            // The filter matches the stored LogType code: "201" is Application, so only "two"
            // comes back, and the empty last argument does not narrow it.
            Assert.Equal("two", log.GetFilterErrorLogs(tenant, "201", "").Single().ErrorMessage);
            // "203" is the code stored for System, which only "one" used; a null last argument is
            // accepted too.
            Assert.Equal("one", log.GetFilterErrorLogs(tenant, "203", null).Single().ErrorMessage);
        }
    }
}
