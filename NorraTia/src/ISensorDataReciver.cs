/*
 * Contract for a view that accepts sensor samples, their format description and display settings
 * such as full-scale range, axis, unit and temperature.
 */
namespace NorraTia
{
    public interface ISensorDataReciver
    {
        string Title { get; }
        void Clear();
        void SetData(SensorData data);
        void SetDataDescription(SensorDataFormat format, ILogger log);
        bool GetCheckboxStatus();

        int GetFSRSetting();
        void SetYAxis(int val);
        void setFSR(int FSR, int fullDAC);
        void setUnit(int unit);
        void setTempAccelCoef(double tempCoeff);
        void setTemperature(double temperature);
    }

}
