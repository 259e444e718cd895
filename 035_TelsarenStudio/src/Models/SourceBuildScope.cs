/*
 * Which build a source belongs to: application or test.
 */
namespace Telsaren.Studio.Models;

public enum SourceBuildScope
{
    Application = 0,
    Test = 1,
}
