/*
 * Callback signatures for output lines; the driver-install pair also passes a device id, the core
 * pair passes only the line.
 */
namespace FastCat.Commons.R
{
    // 子进程输出回调（驱动安装：输出行 + 设备 id）
    public delegate void DelReadStdOutput(string result, string id);
    public delegate void DelReadErrOutput(string result, string id);

    // 核心服务输出回调
    public delegate void DelReadStdOutputCore(string result);
    public delegate void DelReadErrOutputCore(string result);
}
