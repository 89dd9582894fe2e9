/*
 * Marker attribute with no members, so it carries no data.
 */
using System;

namespace TelsaLio.ScriptEngine
{
    public class ScriptMethodAttribute : Attribute
    {
    }
}
