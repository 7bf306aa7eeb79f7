/*
 * Holds the program entry point; Main's body contains no statements.
 */
namespace GarveVex
{
    class Program
    {
        static void Main(string[] args)
        {

        }
    }
}
