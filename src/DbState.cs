/*
 * States of a scanned database; only Ready and NameTaken rows are selectable.
 */
namespace Podgotvitelyat
{
  internal enum DbState
  {
    Ready = 0,
    Attached = 1,
    NameTaken = 2,
    TooNew = 3,
    Incomplete = 4,
    Problem = 5
  }
}
