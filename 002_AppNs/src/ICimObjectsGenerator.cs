/*
 * Declares one operation that generates a substation's nodes through a DbWriter.
 */
using AppNs.Io;

namespace AppNs
{
    interface ICimObjectsGenerator
    {
        void GenerateNodes(DbWriter dbWriter, Substation substation);
    }
}
