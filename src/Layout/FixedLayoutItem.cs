/*
 * Keeps a layout item's centre in step with two string parameters of its node, "PositionX" and
 * "PositionY". Construction reads these parameters or creates them. A centre set through the panel
 * is converted to layout coordinates, written to both parameters and passed to the current map.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model;

namespace Welralix.Cayra.Layout
{
    public class FixedLayoutItem : ILayoutItem
    {
        public const String posParamX = "PositionX";
        public const String posParamY = "PositionY";

        private IParam paramPosX;
        private IParam paramPosY;

        private ILayout layout;

        /// <summary>
        /// Stays true until both position parameters have been found, or until a centre has been
        /// set on an item that has data.
        /// </summary>
        private Boolean isCenterNull = true;

        public FixedLayoutItem(MapData.NodesRow data, ILayout layout) : base(data) 
        {
            this.layout = layout;
            CheckPositionParams();
        }

        public Boolean IsCenterNull { get { return this.isCenterNull; } }

        /// <summary>
        /// Reads the stored position into the centre and adds any missing parameter as a string
        /// parameter. It then sends the whole parameter list to the current map. With no node data
        /// nothing happens.
        /// </summary>
        public void CheckPositionParams()
        {
            if (data == null)
                return;

            ParametersList paramList = data.NodeParamList;
            paramPosX = paramList.GetParamByName(FixedLayoutItem.posParamX);
            paramPosY = paramList.GetParamByName(FixedLayoutItem.posParamY);

            // The centre counts as set only when both parameters already exist. An item that has
            // a centre but whose parameters are gone writes that centre back below.
            Boolean lost = !isCenterNull && (paramPosX == null || paramPosY == null);
            if (paramPosX != null && paramPosY != null)
                isCenterNull = false;

            if (paramPosX == null)
                paramPosX = paramList.AddParameter(FixedLayoutItem.posParamX, ParamType.PT_STRING);
            else
                center.X = Convert.ToDouble(paramPosX.Value);

            if (paramPosY == null)
                paramPosY = paramList.AddParameter(FixedLayoutItem.posParamY, ParamType.PT_STRING);
            else
                center.Y = Convert.ToDouble(paramPosY.Value);

            if (lost)
            {
                paramPosX.ChangeValue(center.X.ToString());
                paramPosY.ChangeValue(center.Y.ToString());
            }

            MapManager.CurrentMap.ChangeNodeParameters(data.Id, paramList);
        }

        public override void SetCenter(double x, double y) { SetPanelCenter(new Point(x, y)); }
        public override void SetCenter(Point p) { SetPanelCenter(p); }

        /// <summary>
        /// Takes a point in panel coordinates; the layout converts it before it is stored.
        /// </summary>
        internal void SetPanelCenter(Point p)
        {
            SetLayoutCenter(layout.FromPanelToLayout(p));
        }

        internal void SetLayoutCenter(Point p)
        {
            center = p;
            // An item without data keeps only the centre. The parameter fields are filled only
            // when data exists, so they are not touched here.
            if (this.Data != null)
            {
                paramPosY.ChangeValue(center.Y.ToString());
                paramPosX.ChangeValue(center.X.ToString());
                MapManager.CurrentMap.ChangeNodeParameters(this.Data.Id);
                if (isCenterNull == true)
                    isCenterNull = false;
            }
        }
       

    }
}
