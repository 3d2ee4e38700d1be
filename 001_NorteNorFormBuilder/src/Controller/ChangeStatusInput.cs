/*
 * Carries an integer Id and the Boolean Status to apply to it.
 */
using Mapster;
using System;

namespace NorteNor.FormBuilder.Controller
{
    public class ChangeStatusInput 
    {
        
        public Int32 Id { get; set; }
        
        public Boolean Status { get; set; }
    }
}
