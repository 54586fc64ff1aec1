/*
 * Declares an empty public class in the core namespace, with no members.
 */
namespace Peltato.Core;

public class Class1
{
}
