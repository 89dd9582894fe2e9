using System.Collections.Generic;
using System.Linq;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Selection Request Data Class Interface, is the request to the ISelectionRequestDevice to open selection dialog
    /// </summary>
    public interface ISelectionRequestData : IData
    {
        /// <summary>
        /// Timeout in seconds for the User to Slect one options
        /// </summary>
        int Timeout { get; set; }
       
        /// <summary>
        /// The Request Title
        /// </summary>
        string Title { get; set; }
        /// <summary>
        /// The IEnumerable string of options for the User to selection from
        /// </summary>       
        IEnumerable<string> Selections { get; set; }

 
    }



}
