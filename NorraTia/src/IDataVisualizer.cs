/*
 * Contracts for a visualization front end: factories that build sensor-data receivers for a board
 * and format, actions driven by a board configuration, and a parameter editor dialog.
 */
using System;
namespace NorraTia
{
    public interface IDataVisualizer
    {
        /// <summary>
        /// Each Create method takes the same sender and format pair and returns an
        /// ISensorDataReciver, so callers can treat tables, plots and other views alike.
        /// </summary>
        ISensorDataReciver CreateTable(BoardBase sender,SensorDataFormat format);
        ISensorDataReciver CreatePlot(BoardBase sender, SensorDataFormat format);
        ISensorDataReciver CreatePositionControl(BoardBase sender,SensorDataFormat format);
        ISensorDataReciver CreateFFTControl(BoardBase sender,SensorDataFormat format);
        ISensorDataReciver CreatePedoControl(BoardBase sender, SensorDataFormat format);
        ISensorDataReciver CreateGyroViewControl(BoardBase sender, SensorDataFormat format);
        void CreateRegs(BoardCfg cfg);
        void CreateQuickRun(BoardCfg cfg);
        void MeasurePower(BoardCfg cfg);
    }
    public enum ParamStyle
    {
        Unknown,
        FileName,
        Hex,
        Dec,
        Float,
        Enum
    }
    
    public interface IParamEditorDialog
    {
        bool IsOk
        {
            get;
        }
        string Value
        {
            get;
            set;
        }


        void ShowParamEditorDialog();
    }
}
