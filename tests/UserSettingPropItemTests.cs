/*
 * Tests of user settings addressed as family/key, on the first settings layout, whose item reads
 * and writes go through the key properties rather than the line properties.
 */
using System.Collections.Generic;
using Xunit;
using ZenraTra.Stubs;

namespace ZenraTra.Tests
{
    public class UserSettingPropItemTests
    {
        [Fact]
        public void FirstLayoutItemReportsNoLineValueInsteadOfThrowing()
        {
            var entries = new[] { "settings/path|[0x00000080][0x20]", "settings/idToPath|[0x00000080][0x40]", "settings/idKeys|[0x00000080][0x40]" };
            var device = new DeviceStandIn(entries);
            device.Open();
            var handler = new ECommandHandler(device, "PC", null);
            // Start's LIST exchange needs WPF; the table it builds is filled from the same entries.
            handler.PropDictionary = new Dictionary<string, Property>();
            foreach (var entry in entries)
            {
                var property = new Property(entry, handler);
                handler.PropDictionary.Add(property.PropertyName, property);
            }
            var item = new UserSettingPropItem("audio/gain", handler);

            Assert.False(item.Refresh());
            Assert.Equal(string.Empty, item.CurrentValue);
            Assert.False(item.SetStringData("7"));
        }
    }
}
