/*
 * Describes one model variable: its type, naming forms, stored dimension sizes and unit. The unit
 * is fetched lazily from the injected IUnitProvider once the owning SumoCore has a model loaded,
 * then cached. Dimension sizes can be tied to other model variables named in DimensionVariables.
 * GetCurrentSize reads those through the owner and writes the result back into Sizes.
 * GetSizeChanged compares dimension 0 with the stored value and keeps its answer until FixSize
 * resets both flags.
 */
using System;
using System.Collections.Generic;
using Sumo.Engine.Interfaces;



namespace Sumo.Engine
{
    internal class Variable
    {
        private List<Int32> _sizes = new List<int>();

        public List<Int32> Sizes => _sizes;

        
        public string Unit
        {
            get
            {
                // A cached value wins, including one set through the setter. Before any model is
                // loaded an empty string is returned but not cached, so a later read can still
                // reach the provider.
                if (_unitfilled)
                    return _unit;
                else if (this.Owner.ModelLoaded == ModelLoadedStatus.NotLoaded)
                    return string.Empty;
                else
                {
                    _unit = _proxy.GetUnit(this);
                    _unitfilled = true;
                    return _unit;
                }
            }
            set
            {
                _unit = value;
                _unitfilled = true;
            }
        }


        private IUnitProvider _proxy;
        
        private Boolean _unitfilled = false;

        private string _unit = "";

        public int intType { get; set; }

        public CType_e Type { get; set; }

        
        
        public Int32 ArrayIndex { get; set; }

        
        public int NameIndex { get; set; }

        
        public String FullName { get; set; }


        public String FullNameWithSumoSymbol { get; set; }
        
        public String Name { get; set; }
        
        public String FormattedName { get; set; }
        
        public List<string> DimensionVariables { get; private set; }

        public SumoCore Owner { get; set; }

        private Boolean _sizeChanged = false;

        private Boolean _alreadyCheckedSize = false;
        
        public void FixSize()
        {
            _sizeChanged = false;
            _alreadyCheckedSize = false;
        }
        
        public Boolean GetSizeChanged()
        {
            if (_sizeChanged )
                return true;
            if (_alreadyCheckedSize)
                return false;

            // The stored size is read before GetCurrentSize, which may overwrite Sizes[0]. For
            // example, with Sizes [3] and a dimension variable now reading 5, Sizes becomes [5]
            // and a change is reported because 3 != 5. An empty Sizes list throws here.
            Int32 size = _sizes[0];
            _sizeChanged = !(GetCurrentSize(0) == size);
            _alreadyCheckedSize = true;
            return _sizeChanged;
        }
        
        public Int32 GetCurrentSize(Int32 dimension)
        {
            
            // A size of 1 is returned for a negative dimension, for a failed lookup or conversion,
            // and for a dimension with neither a dimension variable nor a stored size.
            if (dimension < 0)
                return 1;
            
            if (DimensionVariables.Count > dimension)
            {
                try
                {
                    
                    Int32 sizeX = Convert.ToInt32(Owner.CSumo_Var_Get(DimensionVariables[dimension]));
                    
                    if (Sizes.Count > dimension)
                    {
                        Sizes[dimension] = sizeX;
                    }
                    
                    return sizeX;
                }
                catch (Exception)
                {
                    return 1;
                }
            }
            else if (Sizes.Count > dimension)
            {
                return Sizes[dimension];
            }
            return 1;
        }

        public Variable(IUnitProvider proxy)
        {
            _proxy = proxy;
            DimensionVariables = new List<string>();
        }
        
    }
}
