namespace psadumpagent.Tests { }
