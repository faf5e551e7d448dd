// Stand-in for the bot MrRobot: it only stays running until it is killed.
System.Threading.Thread.Sleep(-1);
