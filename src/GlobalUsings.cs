global using LANNELIA.TORVORIO.Base.Business.ClientHandling;
global using LANNELIA.TORVORIO.Base.Data.DataHandling;
global using LANNELIA.TORVORIO.Base.Data.MetaInfo;
global using LANNELIA.TORVORIO.Base.Data.SPL;
global using LANNELIA.TORVORIO.Base.Data.Storage;
