/*
 * Pins down the flattening contract with xUnit tests. DecomposeIntoScalars turns a class instance,
 * an anonymous object or a JObject into path-to-string pairs that start with the given prefix.
 * Each path joins names with the static NAMESEPARATOR and writes list positions as [n].
 * ComposeIntoCompoundObject rebuilds nested objects and arrays from such pairs. The tests also
 * cover index ordering, rejection of bad indices and the separator change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Extensions.NewtonSoftJson;
using Xunit;

namespace Welronix.Extensions.NewtonSoftJson.Tests
{
    // One class, so the test that changes NAMESEPARATOR never runs beside the others.
    public class CompoundObjectStructureTransformerTests
    {
        public enum Kind { Draft, Final }

        public class Author
        {
            public string Name { get; set; }
        }

        public class Paper
        {
            public string Title { get; set; }
            public List<Author> Authors { get; set; }
            public Dictionary<string, int> Pages { get; set; }
            public DateTime Published { get; set; }
            public string Note { get; set; }
            public Kind Kind { get; set; }
            public decimal Price { get; set; }
            public Guid Id { get; set; }
        }

        [Fact]
        public void DecomposeIntoScalars_FlattensAClassInstanceUnderADottedPrefix()
        {
            var paper = new Paper
            {
                Title = "On Paths",
                Authors = new List<Author> { new Author { Name = "Ada" }, new Author { Name = "Bo" } },
                Pages = new Dictionary<string, int> { ["first"] = 3 },
                Published = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Kind = Kind.Final,
                Price = 1.5m,
                Id = new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"),
            };

            // The dot in the prefix "doc.paper" becomes the separator, giving "doc__paper". The
            // unset Note still appears, with a null value. The UTC date is written with
            // milliseconds and a Z. The enum appears by name, and 1.5m appears as "1.5".
            // Dictionary keys become path segments, just like property names.
            var expected = new Dictionary<string, string>
            {
                ["doc__paper__Title"] = "On Paths",
                ["doc__paper__Authors[0]__Name"] = "Ada",
                ["doc__paper__Authors[1]__Name"] = "Bo",
                ["doc__paper__Pages__first"] = "3",
                ["doc__paper__Published"] = "2024-01-02T03:04:05.000Z",
                ["doc__paper__Note"] = null,
                ["doc__paper__Kind"] = "Final",
                ["doc__paper__Price"] = "1.5",
                ["doc__paper__Id"] = "6f9619ff-8b86-d011-b42d-00c04fc964ff",
            };
            Assert.Equal(expected, paper.DecomposeIntoScalars("doc.paper"));
        }

        [Fact]
        public void DecomposeIntoScalars_FlattensAJObject()
        {
            var json = JObject.Parse("{\"name\":\"a\",\"none\":null,\"tags\":[\"x\",\"y\"],\"size\":{\"k\":1}}");

            // A JSON null stays as a null value rather than being dropped, and the number 1 comes
            // back as the string "1".
            var expected = new Dictionary<string, string>
            {
                ["j__name"] = "a",
                ["j__none"] = null,
                ["j__tags[0]"] = "x",
                ["j__tags[1]"] = "y",
                ["j__size__k"] = "1",
            };
            Assert.Equal(expected, json.DecomposeIntoScalars("j"));
        }

        [Fact]
        public void ComposeIntoCompoundObject_OrdersListElementsByNumericIndex()
        {
            // The keys are deliberately out of order. Sorted as text, "rows[10]" would come before
            // "rows[2]", so the expected a, b, c order shows that indices are compared as numbers.
            // The int 3 is expected back as the string "3", while null stays null.
            var source = new Dictionary<string, object>
            {
                ["rows[10]__v"] = "c",
                ["rows[2]__v"] = "b",
                ["rows[0]__v"] = "a",
                ["meta__count"] = 3,
                ["meta__note"] = null,
                ["tags[1]"] = "y",
                ["tags[0]"] = "x",
            };

            Assert.Equal("{\"rows\":[{\"v\":\"a\"},{\"v\":\"b\"},{\"v\":\"c\"}],\"meta\":{\"count\":\"3\",\"note\":null},\"tags\":[\"x\",\"y\"]}",
                JsonConvert.SerializeObject(source.ComposeIntoCompoundObject()));
        }

        [Fact]
        public void ComposeIntoCompoundObject_ThrowsForANonNumericIndex()
        {
            // An index that does not parse as a number must be rejected with an ArgumentException.
            var source = new Dictionary<string, object> { ["rows[x]__v"] = "a" };

            Assert.Throws<ArgumentException>(() => source.ComposeIntoCompoundObject());
        }

        [Fact]
        public void NameSeparator_IsUsedByBothDirections()
        {
            // NAMESEPARATOR is static, so the finally block restores "__" even when an assertion
            // fails. Without it, later tests would build and expect keys containing "/".
            try
            {
                CompoundObjectStructureTransformer.NAMESEPARATOR = "/";
                var pairs = new { Items = new[] { new Author { Name = "Ada" } } }.DecomposeIntoScalars("r");

                Assert.Equal(new Dictionary<string, string> { ["r/Items[0]/Name"] = "Ada" }, pairs);
                // Composing uses the same separator, so it splits on "/" again and turns the
                // prefix "r" into the top-level property.
                Assert.Equal("{\"r\":{\"Items\":[{\"Name\":\"Ada\"}]}}",
                    JsonConvert.SerializeObject(pairs.ToDictionary(p => p.Key, p => (object)p.Value).ComposeIntoCompoundObject()));
            }
            finally
            {
                CompoundObjectStructureTransformer.NAMESEPARATOR = "__";
            }
        }
    }
}
