/*
 * Declares an empty class with no members in this namespace.
 */
namespace TrayTest
{
	class OliveDiagnostics
	{
	}
}
