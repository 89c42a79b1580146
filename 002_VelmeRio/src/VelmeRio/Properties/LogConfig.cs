// Applies the log4net section of VelmeRio.exe.config when the first logger is made.
[assembly: log4net.Config.XmlConfigurator]
