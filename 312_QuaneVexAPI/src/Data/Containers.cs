/*
 * Empty class with no members, so it holds no data or behaviour.
 */
namespace QuaneVex.API.Data
{
    public class Containers
    {
    }
}
