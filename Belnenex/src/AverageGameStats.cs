/*
 * Holds averages per game for FPS, CPU, GPU, latency, signal, memory and duration. The constructor
 * starts Name empty and every average at zero, and nothing here computes the averages.
 */
using Microsoft.Win32;

namespace Belnenex
{
    /// <summary>
    /// This class is used to average the results of a game over several matches
    /// </summary>
    public class AverageGameStats
    {
        public Int32 id { get; set; }
        public string Name { get; set; }

        public Double AverageFPS { get; set; }

        public Double AverageCPU { get; set; }
        public Double AverageGPU { get; set; }

        public Double AverageLatency { get; set; }

        public Double AverageSignal { get; set; }

        public Double AverageMemory { get; set; }

        /// <summary>
        /// Kept as a whole Int32, unlike the Double averages, so no fraction is stored.
        /// </summary>
        public Int32 AverageDuration {  get; set; }


        public AverageGameStats() {
            Name = "";
            AverageFPS = 0.0;
            AverageCPU = 0.0;
            AverageGPU = 0.0;
            AverageLatency = 0.0;
            AverageSignal = 0.0;
            AverageMemory = 0.0;
            AverageDuration = 0;
        }



    }

}
