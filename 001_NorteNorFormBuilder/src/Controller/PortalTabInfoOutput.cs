/*
 * Declares an output class that has no members.
 */
using Mapster;

namespace NorteNor.FormBuilder.Controller
{
    public class PortalTabInfoOutput 
    {       
      
    }
}
