/*
 * Pipe series and pipe size descriptions held as plain data. Their setters are protected, so
 * values are fixed by the constructors, and each type offers a Title string built from its fields
 * for display.
 */
using System.Collections.Generic;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public enum SelectObjectsRetVal { OK, Cancelled, Error };

    //--------------------------------------------------
    //BelviLix Projects
    //--------------------------------------------------
    public class MagiProjPipeSerie
    {
        public string  ID { get; protected set; }
        public string  Name { get; protected set; }
        public string  UserCode { get; protected set; }
        /// <summary>
        /// Example: with UserCode PS1 and Name Steel, Title is PS1 "Steel", with the name inside
        /// double quotes.
        /// </summary>
        public string  Title { get { return UserCode + " \"" + Name + "\""; } }
        public List<MagiProjPipeSerieSize> Sizes = new List<MagiProjPipeSerieSize>();

        public MagiProjPipeSerie( string _ID, string _Name, string _UserCode, List<MagiProjPipeSerieSize> _Sizes )
        {
            this.ID = _ID;
            this.Name = _Name;
            this.UserCode = _UserCode;
            // The caller's list instance replaces the empty list from the field initializer, so
            // later changes through either reference are shared, and a null argument leaves Sizes
            // null.
            this.Sizes = _Sizes;
        }
    }

    public class MagiProjPipeSerieSize
    {
        public string  Name { get; protected set; }
        public string  Title { get { return Name; } }

        public MagiProjPipeSerieSize( string _Name )
        {
            this.Name = _Name;
        }
    }
}
