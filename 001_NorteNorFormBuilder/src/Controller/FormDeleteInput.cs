/*
 * Wraps a single integer Id as an input object, with no other members.
 */
using Mapster;
using System;

namespace NorteNor.FormBuilder.Controller
{
    public class FormDeleteInput 
    {   
        
        public Int32 Id { get; set; }
    }
}
