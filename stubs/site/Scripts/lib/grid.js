var grid = 1;
