/*
 * Demonstrates a round trip. A typed Order and a parsed shipping JObject are each flattened into
 * path-to-string pairs under their own prefix. The pairs are merged into one dictionary and
 * printed one by one. They are then rebuilt into a single nested object and printed as indented
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Extensions.NewtonSoftJson;

namespace Welronix.Extensions.NewtonSoftJson.Example
{
    public class Line
    {
        public string Product { get; set; }
        public int Quantity { get; set; }
    }

    public class Order
    {
        public string Customer { get; set; }
        public DateTime Placed { get; set; }
        public List<Line> Lines { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            var order = new Order
            {
                Customer = "Ada",
                Placed = new DateTime(2024, 5, 1, 9, 30, 0, DateTimeKind.Utc),
                Lines = new List<Line> { new Line { Product = "pen", Quantity = 2 }, new Line { Product = "ink", Quantity = 1 } },
            };
            var shipping = JObject.Parse("{\"carrier\":\"post\",\"address\":{\"city\":\"Oslo\"},\"parcels\":[{\"id\":\"A1\"},{\"id\":\"A2\"}]}");

            // ToDictionary throws on a duplicate key, so the two sources depend on their different
            // prefixes to keep keys apart. Values are cast to object to match the string-to-object
            // dictionary that composing is called on.
            var pairs = order.DecomposeIntoScalars("order")
                .Concat(shipping.DecomposeIntoScalars("shipping"))
                .ToDictionary(p => p.Key, p => (object)p.Value);
            foreach (var pair in pairs)
            {
                Console.WriteLine($"{pair.Key} = {pair.Value}");
            }

            Console.WriteLine();
            Console.WriteLine(JsonConvert.SerializeObject(pairs.ComposeIntoCompoundObject(), Formatting.Indented));
        }
    }
}
