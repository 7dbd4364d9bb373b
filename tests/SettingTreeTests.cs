/*
 * Checks that SettingTree.load reads XML from a TextReader, giving one node per Setting element in
 * either the empty or the open-and-closed form, and that malformed XML raises
 * InvalidOperationException.
 */
using System;
using System.IO;
using jp.torlatix.setting;
using Xunit;

namespace jp.torlatix.tests
{
    public class SettingTreeTests
    {
        [Fact]
        public void LoadGivesOneNodePerSettingElement()
        {
            var tree = SettingTree.load(new StringReader("<SettingTree><Setting/><Setting></Setting></SettingTree>"));

            Assert.Equal(2, tree.SettingNodeList.Count);
        }

        [Fact]
        public void LoadThrowsOnMalformedXml()
        {
            Assert.Throws<InvalidOperationException>(() => SettingTree.load(new StringReader("<SettingTree><Setting>")));
        }
    }
}
