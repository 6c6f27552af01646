/*
 * Lists the edges of the version graph. Each class is one step from its first version to its
 * second, both at revision 000, and adds no work of its own, so a step only rewrites FileInfo
 * through the base Convert(connection). Forward steps chain 20130101 through 20130320, 20130328,
 * 20130717, 20140204, 20160222, 20160317, 20160500, 20160921, 20170413, 20170505, 20170913,
 * 20180117, 20180213, 20190522 and 20190614 to 20190708. Steps run in sequence only when each
 * one's source is the previous one's target, because each checks the stored version.
 */
namespace FTM.Data.NextDB.Converters
{
    // The single steps of the conversion graph, each between two versions of revision 000.
    public class FileConverter20130101To20130320 : FileConverter
    {
        /// <summary>
        /// The lowest version; no step leads below 20130101.
        /// </summary>
        public FileConverter20130101To20130320() : base(20130101, 20130320) { }
    }

    public class FileConverter20130320To20130328 : FileConverter
    {
        public FileConverter20130320To20130328() : base(20130320, 20130328) { }
    }

    public class FileConverter20130328To20130717 : FileConverter
    {
        public FileConverter20130328To20130717() : base(20130328, 20130717) { }
    }

    /// <summary>
    /// No step leads into 20130429, so it can only be a starting version; it joins the chain at
    /// 20130717.
    /// </summary>
    public class FileConverter20130429To20130717 : FileConverter
    {
        public FileConverter20130429To20130717() : base(20130429, 20130717) { }
    }

    public class FileConverter20130717To20140204 : FileConverter
    {
        public FileConverter20130717To20140204() : base(20130717, 20140204) { }
    }

    public class FileConverter20140204To20160222 : FileConverter
    {
        public FileConverter20140204To20160222() : base(20140204, 20160222) { }
    }

    public class FileConverter20160222To20160317 : FileConverter
    {
        public FileConverter20160222To20160317() : base(20160222, 20160317) { }
    }

    /// <summary>
    /// As an integer, 20160500 sorts between 20160317 and 20160921, matching its place in the
    /// chain.
    /// </summary>
    public class FileConverter20160317To20160500 : FileConverter
    {
        public FileConverter20160317To20160500() : base(20160317, 20160500) { }
    }

    public class FileConverter20160500To20160921 : FileConverter
    {
        public FileConverter20160500To20160921() : base(20160500, 20160921) { }
    }

    public class FileConverter20160921To20170413 : FileConverter
    {
        public FileConverter20160921To20170413() : base(20160921, 20170413) { }
    }

    public class FileConverter20170413To20170505 : FileConverter
    {
        public FileConverter20170413To20170505() : base(20170413, 20170505) { }
    }

    public class FileConverter20170505To20170913 : FileConverter
    {
        public FileConverter20170505To20170913() : base(20170505, 20170913) { }
    }

    public class FileConverter20170913To20180117 : FileConverter
    {
        public FileConverter20170913To20180117() : base(20170913, 20180117) { }
    }

    public class FileConverter20180117To20180213 : FileConverter
    {
        public FileConverter20180117To20180213() : base(20180117, 20180213) { }
    }

    public class FileConverter20180213To20190522 : FileConverter
    {
        public FileConverter20180213To20190522() : base(20180213, 20190522) { }
    }

    public class FileConverter20190522To20190614 : FileConverter
    {
        public FileConverter20190522To20190614() : base(20190522, 20190614) { }
    }

    /// <summary>
    /// A shortcut beside the four steps from 20170913 through 20180117, 20180213 and 20190522 to
    /// 20190614, so two routes link those versions.
    /// </summary>
    public class FileConverter20170913To20190614 : FileConverter
    {
        public FileConverter20170913To20190614() : base(20170913, 20190614) { }
    }

    /// <summary>
    /// The last forward step; no step leaves 20190708 toward a higher version.
    /// </summary>
    public class FileConverter20190614To20190708 : FileConverter
    {
        public FileConverter20190614To20190708() : base(20190614, 20190708) { }
    }

    /// <summary>
    /// Backward steps begin here. They are listed out of order, and each reverses one forward step.
    /// For example, 20190708 reaches 20160317 through 20190614, 20170913, 20170505, 20170413,
    /// 20160921 and 20160500 when the shortcut is taken.
    /// </summary>
    public class FileConverter20160500To20160317 : FileConverter
    {
        public FileConverter20160500To20160317() : base(20160500, 20160317) { }
    }

    public class FileConverter20160317To20160222 : FileConverter
    {
        public FileConverter20160317To20160222() : base(20160317, 20160222) { }
    }

    public class FileConverter20160222To20140204 : FileConverter
    {
        public FileConverter20160222To20140204() : base(20160222, 20140204) { }
    }

    public class FileConverter20140204To20130717 : FileConverter
    {
        public FileConverter20140204To20130717() : base(20140204, 20130717) { }
    }

    public class FileConverter20130717To20130328 : FileConverter
    {
        public FileConverter20130717To20130328() : base(20130717, 20130328) { }
    }

    public class FileConverter20130328To20130320 : FileConverter
    {
        public FileConverter20130328To20130320() : base(20130328, 20130320) { }
    }

    /// <summary>
    /// Ends the backward chain at the lowest version, 20130101.
    /// </summary>
    public class FileConverter20130320To20130101 : FileConverter
    {
        public FileConverter20130320To20130101() : base(20130320, 20130101) { }
    }

    public class FileConverter20160921To20160500 : FileConverter
    {
        public FileConverter20160921To20160500() : base(20160921, 20160500) { }
    }

    public class FileConverter20170413To20160921 : FileConverter
    {
        public FileConverter20170413To20160921() : base(20170413, 20160921) { }
    }

    public class FileConverter20170505To20170413 : FileConverter
    {
        public FileConverter20170505To20170413() : base(20170505, 20170413) { }
    }

    public class FileConverter20170913To20170505 : FileConverter
    {
        public FileConverter20170913To20170505() : base(20170913, 20170505) { }
    }

    public class FileConverter20180117To20170913 : FileConverter
    {
        public FileConverter20180117To20170913() : base(20180117, 20170913) { }
    }

    public class FileConverter20180213To20180117 : FileConverter
    {
        public FileConverter20180213To20180117() : base(20180213, 20180117) { }
    }

    public class FileConverter20190522To20180213 : FileConverter
    {
        public FileConverter20190522To20180213() : base(20190522, 20180213) { }
    }

    public class FileConverter20190614To20190522 : FileConverter
    {
        public FileConverter20190614To20190522() : base(20190614, 20190522) { }
    }

    /// <summary>
    /// The reverse of the 20170913 to 20190614 shortcut.
    /// </summary>
    public class FileConverter20190614To20170913 : FileConverter
    {
        public FileConverter20190614To20170913() : base(20190614, 20170913) { }
    }

    /// <summary>
    /// The only step leaving 20190708, so every downgrade from it starts here.
    /// </summary>
    public class FileConverter20190708To20190614 : FileConverter
    {
        public FileConverter20190708To20190614() : base(20190708, 20190614) { }
    }
}
