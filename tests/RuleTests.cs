/*
 * Checks the small rules that request handling depends on: how a correlation ID splits into a
 * connection key and a channel, when a bind reply counts, and which session rows are valid or
 * denied according to their age and flag. Expired rows also leave an "older than" line in their
 * log.
 */
using System;
using ObviVo.Objects;
using ObviVo.Utilities;
using Xunit;

namespace ObviVo.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : ServerTest
    {
        [Theory]
        [InlineData("key:channel", "key", "channel")]
        [InlineData("key", "key", "")]
        [InlineData(null, "", "")]
        public void CorrelationIdIsConnectionKeyThenChannel(string correlationID, string connectionKey, string channelID)
        {
            Utility.ParseCorrelationID(correlationID, out string key, out string channel);
            Assert.Equal(connectionKey, key);
            Assert.Equal(channelID, channel);
        }

        [Theory]
        [InlineData("{\"Type\":\"Bind\",\"Message\":\"Successful\"}", "Bind", "Successful")]
        [InlineData("{\"Type\":\"Bind\",\"Message\":\"Failed\"}", "", "")]
        [InlineData("Bind Successful", "", "")]
        public void OnlyASuccessfulBindReplyCountsAsABinding(string message, string expectedType, string expectedStatus)
        {
            // Both outputs are filled only for JSON whose Type is Bind and whose Message is
            // Successful; a failed bind or plain text leaves both empty.
            Utility.CheckMessageTypeStatus(message, out string type, out string status);
            Assert.Equal(expectedType, type);
            Assert.Equal(expectedStatus, status);
        }

        [Fact]
        public void SessionRowsCountOnlyWhileFreshAndOfTheirKind()
        {
            string expired = Db.NewSession("CORP\\old", out _, ageHours: 13);
            string denied = Db.NewSession("CORP\\dan", out Guid deniedID, denied: true);
            string deniedExpired = Db.NewSession("CORP\\eve", out _, denied: true, ageHours: 13);
            string allowed = Db.NewSession("CORP\\ann", out _);

            Assert.False(Extention.License.CheckAppSessionValid(expired, new ConnectionInfo()));
            Assert.Contains("older than", Log(expired));
            Assert.False(Extention.License.CheckAppSessionValid(denied, new ConnectionInfo()));

            // A denied row is found only while fresh, and it yields the row's user and Guid; a
            // 13-hour-old denied row and an allowed row both give false.
            Assert.True(Utility.GetDenialUserID(denied, out string user, out Guid sessionID));
            Assert.Equal("CORP\\dan", user);
            Assert.Equal(deniedID, sessionID);
            Assert.False(Utility.GetDenialUserID(deniedExpired, out _, out _));
            Assert.False(Utility.GetDenialUserID(allowed, out _, out _));
        }
    }
}
