using System.Linq;
using Jaltavia.EditVoicepack.Client.PresentationModel.Search;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// '~' makes only its own term phonetic: a later required term must be found as written.
        /// </summary>
        [Fact]
        public void Query_PhoneticTerm_LeavesTheNextTermPlain()
        {
            var record = new SearchRecord<string>("Smith Joans", new[] { new SearchField("title", "Smith Joans") });

            Assert.True(record.GetMatch(SearchQueryPart.GetQuery("~smyth +~jones")) > 0);
            Assert.Equal(0, record.GetMatch(SearchQueryPart.GetQuery("~smyth +jones")));
        }
    }
}
