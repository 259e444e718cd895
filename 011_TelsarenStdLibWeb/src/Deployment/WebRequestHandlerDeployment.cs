/*
 * Holds a handler class name and optional limits; a null leaves that limit unset, and each limit
 * has a paired default and ceiling constant.
 */
namespace Telsaren.StdLib.Web.Deployment;

public sealed record WebRequestHandlerDeployment(
	string HandlerClass,
	int? MaximumRequestBodyBytes = null,
	int? MaximumResponseBytes = null,
	int? QueueCapacity = null,
	int? RequestDeadlineSeconds = null,
	int? IsolateCount = null)
{
	/// <summary>
	/// 1024 * 1024 = 1,048,576 bytes (1 MiB); the body ceiling below is sixteen times that.
	/// </summary>
	public const int DefaultMaximumRequestBodyBytes = 1024 * 1024;
	public const int MaximumRequestBodyBytesCeiling = 16 * 1024 * 1024;
	public const int DefaultMaximumResponseBytes = 4 * 1024 * 1024;
	public const int MaximumResponseBytesCeiling = 16 * 1024 * 1024;
	public const int DefaultQueueCapacity = 256;
	public const int QueueCapacityCeiling = 4096;
	/// <summary>
	/// Deadlines are in seconds: 30 by default, with a ceiling of 600, or ten minutes.
	/// </summary>
	public const int DefaultRequestDeadlineSeconds = 30;
	public const int RequestDeadlineSecondsCeiling = 600;
	public const int DefaultIsolateCount = 2;
	public const int IsolateCountCeiling = 16;
}
