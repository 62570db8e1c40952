namespace FastCat.Models.USBDeviceModels
{
    /// <summary>
    /// devcon 列出的 USB 设备
    /// </summary>
    public class USBDeviceModel
    {
        /// <summary>实例 id（去掉开头的 "USB\"）</summary>
        public string ID { get; set; }
        /// <summary>设备名称</summary>
        public string VendorName { get; set; }
        /// <summary>devcon 输出的完整实例 id</summary>
        public string Origin { get; set; }
        /// <summary>驱动是否在运行</summary>
        public bool Running { get; set; }
        /// <summary>0=正常 1=未运行/已禁用</summary>
        public int State { get; set; }
    }
}
