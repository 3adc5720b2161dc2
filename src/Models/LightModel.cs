using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// Per light, a pin plus an open and close PWM value for each of front, back, top and init.
    /// </summary>
    public class LightModel
    {
        public LIGHT_TYPES Type { get; set; }
        public int FrontPin { get; set; }
        public int BackPin { get; set; }
        public int TopPin { get; set; }
        public int InitPin { get; set; }
        public int OpenFrontPwm { get; set; }
        public int CloseFrontPwm { get; set; }
        public int OpenBackPwm { get; set; }
        public int CloseBackPwm { get; set; }
        public int OpenTopPwm { get; set; }
        public int CloseTopPwm { get; set; }
        public int OpenInitPwm { get; set; }
        public int CloseInitPwm { get; set; }
    }
}
