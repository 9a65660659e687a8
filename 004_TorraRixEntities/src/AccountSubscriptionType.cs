namespace TorraRix.Entities;
