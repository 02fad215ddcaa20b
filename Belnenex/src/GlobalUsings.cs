// SollaRioMain is the older name of PCLabsMain; LOLMatchStats in TFTStats.cs is League of Legends' match class.
global using SollaRioMain = Belnenex.PCLabsMain;
global using LOLMatchStats = Belnenex.LOLStats.LOLMatchStats;
